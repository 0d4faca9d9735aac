using System;
using System.Security.Cryptography;
using System.Text;

namespace Duo
{
    /// <summary>
    /// Signs a value with HMAC-SHA256 under the akey, as "base64(value)|hex(signature)".
    /// </summary>
    public class DuoCookieEncoder
    {
        private readonly byte[] _akey;

        public DuoCookieEncoder(byte[] akey)
        {
            _akey = akey;
        }

        public string Encode(string value)
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
            return payload + "|" + Sign(payload);
        }

        /// <summary>
        /// Returns null unless the signature matches the payload.
        /// </summary>
        public string Decode(string cookie)
        {
            string[] parts = cookie.Split('|');
            if (parts.Length != 2 || !SameText(Sign(parts[0]), parts[1]))
            {
                return null;
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
        }

        private string Sign(string payload)
        {
            using (HMACSHA256 hmac = new HMACSHA256(_akey))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "");
            }
        }

        // Compares every character, so the time taken does not tell how much of a forged signature is right.
        private static bool SameText(string expected, string given)
        {
            int difference = expected.Length ^ given.Length;
            for (int i = 0; i < expected.Length && i < given.Length; i++)
            {
                difference |= expected[i] ^ given[i];
            }
            return difference == 0;
        }
    }
}
