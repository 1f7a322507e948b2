/*
 * Text heuristics that tell whether a log message carries a stack trace or names an exception
 * type; both methods return false for null or empty input.
 */
using System.Text.RegularExpressions;

namespace App
{
    public static class ErrorParseUtility
    {
        /// <summary>
        /// Matches a whole word that starts with a capital and ends in "Exception", e.g.
        /// "NullReferenceException"; the bare word "Exception" does not match.
        /// </summary>
        private static readonly Regex ExceptionHeader = new Regex(@"\b[A-Z][A-Za-z0-9_]+Exception\b", RegexOptions.Compiled);

        public static bool HasStackTrace(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            return message.Contains("\n at ") || message.Contains("\r\n at ") || message.Contains("\tat ");
        }

        public static bool LooksLikeException(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            return ExceptionHeader.IsMatch(message);
        }
    }
}
