/*
 * Computes a digest of a byte array with the HashAlgorithm a subclass sets in its constructor, and
 * returns it as raw bytes, Base64 or hex text. Both text forms call HashAsBinary.
 */
using System;
using System.Security.Cryptography;

namespace SOLLETIX.Crypto
{
    public abstract class Hash : CryptoBase
    {
        private HashAlgorithm hashAlgorithm;

        protected HashAlgorithm HashAlgorithm
        {
            get { return hashAlgorithm; }
            set { hashAlgorithm = value; }
        }

        public string HashAsBase64String(byte[] dataBytes)
        {
            if (dataBytes == null)
                throw new ArgumentNullException("dataBytes");

            return BytesToBase64String(HashAsBinary(dataBytes));
        }

        public string HashAsHexString(byte[] dataBytes)
        {
            if (dataBytes == null)
                throw new ArgumentNullException("dataBytes");

            // Hex output is lowercase, with two characters per digest byte, e.g. 32 characters for
            // a 16-byte digest.
            return BytesToHexString(HashAsBinary(dataBytes));
        }

        public byte[] HashAsBinary(byte[] dataBytes)
        {
            if (dataBytes == null)
                throw new ArgumentNullException("dataBytes");

            // A subclass must set HashAlgorithm before any hash call, or this throws instead of
            // hashing.
            if (HashAlgorithm == null)
                throw new NullReferenceException("The hash algorithm to use is null");

            return HashAlgorithm.ComputeHash(dataBytes);
        }
    }
}
