/*
 * Returns the SHA-256 hash of a string's UTF-8 bytes as 64 lowercase hex characters, two per byte
 * from the "x2" format. A null text throws in GetBytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace TimeNetConnector.Util
{
    public class HashUtil
    {
        public static string Sha256(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                StringBuilder hash = new StringBuilder();
                foreach (byte b in sha256.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    hash.Append(b.ToString("x2"));
                }
                return hash.ToString();
            }
        }
    }
}
