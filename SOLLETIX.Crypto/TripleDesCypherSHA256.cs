/*
 * Symmetric block cipher set up with Triple DES, whose GetHashFor override returns the 32-byte
 * SHA-256 digest from a new Sha256Hash each call.
 */
using System.Security.Cryptography;

namespace SOLLETIX.Crypto
{
    public class TripleDesCypherSHA256 : SymmetricBlockCypher
    {
        public TripleDesCypherSHA256()
        {
            CypherAlgorithm = new TripleDESCryptoServiceProvider();
        }

        protected override byte[] GetHashFor(byte[] hashThis)
        {
            var sha256Hash = new Sha256Hash();
            return sha256Hash.HashAsBinary(hashThis);
        }
    }
}
