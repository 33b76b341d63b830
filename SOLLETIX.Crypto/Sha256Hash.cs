/*
 * Hash whose digest is computed with SHA-256, giving 32 bytes.
 */
using System.Security.Cryptography;

namespace SOLLETIX.Crypto
{
    public class Sha256Hash : Hash
    {
        public Sha256Hash()
        {
            HashAlgorithm = new SHA256Managed();
        }
    }
}
