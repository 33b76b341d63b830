/*
 * Hash whose digest is computed with SHA-1, giving 20 bytes.
 */
using System.Security.Cryptography;

namespace SOLLETIX.Crypto
{
    public class Sha1Hash : Hash
    {
        public Sha1Hash()
        {
            HashAlgorithm = new SHA1CryptoServiceProvider();
        }
    }
}
