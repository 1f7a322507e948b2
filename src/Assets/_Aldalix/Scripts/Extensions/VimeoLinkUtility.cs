/*
 * Turns a Vimeo id into a player embed URL; the id may be given as bare digits, a vimeo.com page
 * URL or a player.vimeo.com embed URL. Both public methods rely on TryExtractVideoId, which trims
 * the input and tries the three patterns in that order.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;

namespace Aldalix
{
    public static class VimeoLinkUtility
    {
        private static readonly Regex IdOnlyRegex = new Regex(@"^(?<id>\d+)$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// Both URL patterns accept http or https, ignore case, and allow a path, query or fragment
        /// after the numeric id.
        /// </summary>
        private static readonly Regex WatchRegex = new Regex(@"^https?://(?:www\.)?vimeo\.com/(?<id>\d+)(?:[/?#].*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private static readonly Regex EmbedRegex = new Regex(@"^https?://player\.vimeo\.com/video/(?<id>\d+)(?:[/?#].*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public static bool IsValidVimeoInput(string input)
        {
            return TryExtractVideoId(input, out _);
        }

        public static string ConvertToEmbedUrl(string input)
        {
            if (!TryExtractVideoId(input, out string id))
            {
                Debug.Log("Invalid Vimeo input: " + input);
                // Invalid input is logged and yields an empty string rather than an exception.
                return string.Empty;
            }

            return $"https://player.vimeo.com/video/{id}?loop=1&title=0&byline=0&portrait=0&dnt=1";
        }

        private static bool TryExtractVideoId(string input, out string id)
        {
            id = null;
            if (string.IsNullOrWhiteSpace(input)) return false;

            input = input.Trim();

            // 12345678
            Match m = IdOnlyRegex.Match(input);
            if (m.Success) { id = m.Groups["id"].Value; return true; }

            // https://vimeo.com/154980173  (also with query/hash)
            m = WatchRegex.Match(input);
            if (m.Success) { id = m.Groups["id"].Value; return true; }

            // https://player.vimeo.com/video/123456789?...
            m = EmbedRegex.Match(input);
            if (m.Success) { id = m.Groups["id"].Value; return true; }

            return false;
        }
    }
}
