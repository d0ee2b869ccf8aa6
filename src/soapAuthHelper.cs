/*
 * Produces the nonce and the password digest for a WS-Security UsernameToken. The same nonce and
 * Created text must be passed to PasswordDigest and placed in the header.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CoreToken
{
    public class soapAuthHelper
    {
        public string GenerateNonce()
        {
            // 16 random bytes encode to a 24-character Base64 string.
            byte[] nonce = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }
            return Convert.ToBase64String(nonce);
        }

        // Digest de WS-Security UsernameToken: Base64(SHA-1(nonce + created + password))
        public string PasswordDigest(string nonce, string created, string password)
        {
            // The nonce's decoded bytes are hashed, not its Base64 text. Input that is not Base64
            // throws FormatException.
            byte[] data = Convert.FromBase64String(nonce).Concat(Encoding.UTF8.GetBytes(created + password)).ToArray();
            using (SHA1 sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(data));
            }
        }
    }
}
