/*
 * Removes every whitespace character, including tabs and newlines, so " a b\n" becomes "ab".
 */
using System.Text.RegularExpressions;

namespace App
{
    public static class StringExtensions
    {
        public static string RemoveWhitespaces(this string source)
        {
            return Regex.Replace(source, @"\s", string.Empty);
        }
    }
}
