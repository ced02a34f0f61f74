/*
 * String helpers that parse numbers independently of the machine's culture and shorten text to a
 * maximum length.
 */
using System.Globalization;
using NLog;

namespace AcarsLib.Utils.Extensions
{
    public static class StringExtensions
    {
        public static double ToDouble(this string s)
        {
            // With the invariant culture, "1.5" parses as one and a half on any locale. Text that
            // cannot be parsed throws.
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        public static int ToInt(this string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Truncates a string to a given length, useful for ACARS data
        /// </summary>
        public static string Truncate(this string source, int length)
        {
            // Strings at or under the length come back unchanged, and "ABCDEF" truncated to 4
            // gives "ABCD". A null source throws.
            if (source.Length > length)
            {
                source = source.Substring(0, length);
            }
            return source;
        }
    }
}
