/*
 * Symmetric block cipher set up with Triple DES, whose GetHashFor override returns the 20-byte
 * SHA-1 digest from a new Sha1Hash each call.
 */
using System.Security.Cryptography;

namespace SOLLETIX.Crypto
{
    public class TripleDesCypherSHA1 : SymmetricBlockCypher
    {
        public TripleDesCypherSHA1()
        {
            CypherAlgorithm = new TripleDESCryptoServiceProvider();
        }

        protected override byte[] GetHashFor(byte[] hashThis)
        {
            var sha1Hash = new Sha1Hash();
            return sha1Hash.HashAsBinary(hashThis);
        }
    }
}
