/*
 * Hash whose digest is computed with MD5, giving 16 bytes.
 */
using System.Security.Cryptography;

namespace SOLLETIX.Crypto
{
    public class Md5Hash : Hash
    {
        public Md5Hash()
        {
            HashAlgorithm = new MD5CryptoServiceProvider();
        }
    }
}
