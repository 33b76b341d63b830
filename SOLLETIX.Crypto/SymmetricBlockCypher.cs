/*
 * Encrypts and decrypts byte arrays with a block algorithm that a subclass places in
 * CypherAlgorithm, and that subclass's GetHashFor supplies the key and IV. Each public method
 * first rejects null input, then builds a fresh encryptor or decryptor and passes it to
 * BlockCypherTransform, which feeds the data through block by block. The Base64 variants only wrap
 * the binary ones with the Base64 helpers inherited from CryptoBase. CypherAlgorithm must be set
 * before any call. The hashed salt goes in unchanged as the IV, so its length must be one the
 * algorithm accepts.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace SOLLETIX.Crypto
{
    //Base class for symmetric cyphers
    //Key and salt are hashed before they are used as key and IV.
    //For TripleDES the hashed key is cut to a 128 bit key,
    //since TripleDES does not accept longer hashes as keys.
    public abstract class SymmetricBlockCypher : CryptoBase
    {
        private SymmetricAlgorithm cypherAlgorithm;

        protected SymmetricAlgorithm CypherAlgorithm
        {
            get { return cypherAlgorithm; }
            set { cypherAlgorithm = value; }
        }

        /// <summary>
        /// Keeps the first 16 bytes of the hashed key. For example, a 20-byte SHA-1 hash loses its
        /// last 4 bytes. A hash shorter than 16 bytes makes the copy loop throw.
        /// </summary>
        private byte[] GetLegalKey(byte[] key)
        {
            byte[] hashedKey = GetHashFor(key);
            byte[] legalKey;

            legalKey = new byte[16];

            for (int i = 0; i < 16; i++)
            {
                legalKey[i] = hashedKey[i];
            }

            return legalKey;
        }

        protected abstract byte[] GetHashFor(byte[] hashThis);

        public byte[] EncryptBytesToBinary(byte[] plaintextBytes, byte[] key, byte[] salt)
        {
            if(plaintextBytes == null)
                throw new ArgumentNullException("plaintextBytes");
            if(key == null)
                throw new ArgumentNullException("key");
            if(salt == null)
                throw new ArgumentNullException("salt");


            // Only these two concrete subclasses get the shortened key. Every other subclass
            // receives the full hash as its key.
            if(this is TripleDesCypherSHA1 || this is TripleDesCypherSHA256)
                return BlockCypherTransform(plaintextBytes, CypherAlgorithm.CreateEncryptor(GetLegalKey(key), GetHashFor(salt)));

            return BlockCypherTransform(plaintextBytes, CypherAlgorithm.CreateEncryptor(GetHashFor(key), GetHashFor(salt)));
        }

        public string EncryptBytesToBase64String(byte[] plaintextBytes, byte[] key, byte[] salt)
        {
            return BytesToBase64String(EncryptBytesToBinary(plaintextBytes, key, salt));
        }

        public byte[] DecryptBytesFromBinary(byte[] cypherBytes, byte[] key, byte[] salt)
        {
            if (cypherBytes == null)
                throw new ArgumentNullException("cypherBytes");
            if (key == null)
                throw new ArgumentNullException("key");
            if (salt == null)
                throw new ArgumentNullException("salt");

            if(this is TripleDesCypherSHA1 || this is TripleDesCypherSHA256)
                return BlockCypherTransform(cypherBytes, CypherAlgorithm.CreateDecryptor(GetLegalKey(key), GetHashFor(salt)));
            return BlockCypherTransform(cypherBytes, CypherAlgorithm.CreateDecryptor(GetHashFor(key), GetHashFor(salt)));
        }

        public byte[] DecryptBytesFromBase64String(string base64String, byte[] key, byte[] salt)
        {
            return DecryptBytesFromBinary(Base64StringToBytes(base64String), key, salt);
        }

        private byte[] BlockCypherTransform(byte[] inputBytes, ICryptoTransform transform)
        {
            try
            {
                var outputList = new List<byte>();
                byte[] outputBuffer = new byte[transform.OutputBlockSize];
                int position = 0;
                int outputLength;

                // The test is strictly greater, so the final block, whether full, partial or
                // empty, always goes to TransformFinalBlock, which adds or removes padding. With
                // 8-byte blocks and 20 input bytes, the loop runs at positions 0 and 8 and stops
                // at 16, where 4 bytes remain. With exactly 16 bytes it runs once, and the last 8
                // go to the final call.
                while (inputBytes.Length - position > transform.InputBlockSize)
                {
                    outputLength = transform.TransformBlock(inputBytes, position, transform.InputBlockSize, outputBuffer, 0);
                    position += transform.InputBlockSize;
                    // A call that produces no output adds nothing to the list.
                    if (outputLength > 0)
                        outputList.AddRange(outputBuffer);
                }

                byte[] lastBlockEncrypted = transform.TransformFinalBlock(inputBytes, position, (inputBytes.Length - position));
                outputList.AddRange(lastBlockEncrypted);

                outputList.TrimExcess();

                return outputList.ToArray();
            }
            finally
            {
                // The transform is disposed even when a block fails, so each call needs its own
                // transform.
                transform.Dispose();
            }
        }
    }
}
