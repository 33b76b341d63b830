/*
 * Symmetric block cipher set up with RC2, whose GetHashFor override returns the 16-byte MD5 digest
 * from a new Md5Hash each call.
 */
using System.Security.Cryptography;

namespace SOLLETIX.Crypto
{
    public class Rc2CypherMD5 : SymmetricBlockCypher
    {
        public Rc2CypherMD5()
        {
            CypherAlgorithm = new RC2CryptoServiceProvider();
        }

        protected override byte[] GetHashFor(byte[] hashThis)
        {
            var md5Hash = new Md5Hash();
            return md5Hash.HashAsBinary(hashThis);
        }
    }
}
