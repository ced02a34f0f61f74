/*
 * Returns the MD5 digest of a string as 32 uppercase hex characters.
 */
using System.Text;
using System.Security.Cryptography;

namespace AcarsLib.Utils
{
    public static class Hash
    {
        public static string MD5(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // ASCII encoding turns each non-ASCII character into '?', so such inputs can share
                // a hash.
                var inputBytes = Encoding.ASCII.GetBytes(input);
                var hash = md5.ComputeHash(inputBytes);
                var sb = new StringBuilder();
                foreach (var t in hash)
                {
                    sb.Append(t.ToString("X2"));
                }

                return sb.ToString();
            }
        }
    }
}
