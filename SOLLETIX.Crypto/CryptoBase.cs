/*
 * Helpers shared by the hash and cipher classes for turning bytes into Base64 or hex text, and
 * Base64 text back into bytes.
 */
using System;

namespace SOLLETIX.Crypto
{
    public abstract class CryptoBase
    {
        protected string BytesToBase64String(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        protected byte[] Base64StringToBytes(string base64String)
        {
            return Convert.FromBase64String(base64String);
        }

        protected string BytesToHexString(byte[] bytes)
        {
            var hexString = new System.Text.StringBuilder();

            foreach (byte aByte in bytes)
                hexString.Append(Convert.ToString(aByte, 16).PadLeft(2,'0'));

            return hexString.ToString();
        }

    }
}
