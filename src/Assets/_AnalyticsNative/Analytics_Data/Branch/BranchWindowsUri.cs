#if UNITY_STANDALONE_WIN
using System;

namespace App.BranchWindows
{
    internal static class BranchWindowsUri
    {
        public const string Scheme = "melmebex";
        private static readonly string Prefix = Scheme + "://";

        /// <summary>
        /// Pulls the first melmebex:// token out of a command line or a single argument, or returns null.
        /// The token ends at the first whitespace, " or '. Never matches a bare "melmebex://" with no path.
        /// </summary>
        public static string ExtractSchemeUri(string commandLineOrArg)
        {
            if (string.IsNullOrEmpty(commandLineOrArg)) return null;

            int idx = commandLineOrArg.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;

            int end = idx;
            while (end < commandLineOrArg.Length)
            {
                char c = commandLineOrArg[end];
                if (char.IsWhiteSpace(c) || c == '"' || c == '\'') break;
                end++;
            }

            string candidate = commandLineOrArg.Substring(idx, end - idx);
            if (candidate.Length <= Prefix.Length) return null;
            return candidate;
        }

        public static string ExtractSchemeUri(string[] args)
        {
            if (args == null) return null;
            foreach (string a in args)
            {
                string hit = ExtractSchemeUri(a);
                if (!string.IsNullOrEmpty(hit)) return hit;
            }
            return null;
        }
    }
}
#endif
