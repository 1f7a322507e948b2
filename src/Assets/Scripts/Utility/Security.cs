/*
 * Builds a random string of the requested length from 62 letters and digits, drawing bytes from a
 * cryptographic RNG.
 */
using System.Security.Cryptography;
using System.Text;

namespace App
{
    public static class Security
    {
        public static string GenerateRandomAlphaNumericStr(int desiredLength)
        {
            StringBuilder result = new StringBuilder("");
            char[] chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();
            // 256 % 62 is 8, so limit is 248; rejecting bytes 248 to 255 leaves exactly 4 byte
            // values for each character, so every character is equally likely.
            int limit = 256 - 256 % chars.Length;
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                // A desiredLength of zero or less returns an empty string without drawing any
                // bytes.
                while (result.Length < desiredLength)
                {
                    rng.GetBytes(buffer);
                    if (buffer[0] >= limit) continue;
                    result.Append(chars[buffer[0] % chars.Length]);
                }
            }
            return result.ToString();
        }
    }
}
