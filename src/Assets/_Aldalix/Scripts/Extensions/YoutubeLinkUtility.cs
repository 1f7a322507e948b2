/*
 * Extracts an 11-character YouTube video id and rebuilds it as an embed, privacy embed or
 * canonical watch URL. The id may come from a raw id, a youtu.be share link, a youtube.com embed
 * or watch URL, or a youtube-nocookie.com embed URL. All public methods go through
 * TryExtractVideoId, which tries the raw id first, then requires an absolute https URI and picks
 * the pattern by the URI's lowercased host. The converters log invalid input and return an empty
 * string instead of throwing.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;

namespace Aldalix
{
    /// <summary>
    /// YoutubeLinkUtility
    /// </summary>
public static class YoutubeLinkUtility
{
    // Raw 11-char video id
    private static readonly Regex IdOnlyRegex = new Regex(
        @"^(?<id>[A-Za-z0-9_-]{11})$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    // https://www.youtube.com/watch?v=<id>
    private static readonly Regex WatchRegex = new Regex(
        @"^https://(?:www\.)?youtube\.com/watch(?:\?.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    // https://youtu.be/<id>
    private static readonly Regex ShareRegex = new Regex(
        @"^https://youtu\.be/(?<id>[A-Za-z0-9_-]{11})(?:[/?#?].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    // https://www.youtube.com/embed/<id>
    private static readonly Regex EmbedRegex = new Regex(
        @"^https://(?:www\.)?youtube\.com/embed/(?<id>[A-Za-z0-9_-]{11})(?:[/?#?].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    // https://www.youtube-nocookie.com/embed/<id>
    private static readonly Regex NoCookieEmbedRegex = new Regex(
        @"^https://(?:www\.)?youtube-nocookie\.com/embed/(?<id>[A-Za-z0-9_-]{11})(?:[/?#?].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );
    
    // Vimeo forms
    private static readonly Regex VimeoEmbedRegex = new Regex(
        @"^https?:\/\/player\.vimeo\.com\/video\/(?<id>\d+)(?:$|[\/?#].*)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
    );
    private static readonly Regex VimeoWatchRegex = new Regex(
        @"^https?:\/\/(?:www\.)?vimeo\.com\/(?<id>\d+)(?:$|[\/?#].*)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
    );

    /// <summary>
    /// True if input is any common YouTube form we can convert.
    /// </summary>
    public static bool IsValidYoutubeInput(string input)
    {
        // Validity uses the same extraction as the converters, so a true result means every
        // converter returns a URL.
        return TryExtractVideoId(input, out _);
    }

    /// <summary>
    /// Convert any common YouTube URL (plain or embed, raw id) to:
    /// https://www.youtube.com/embed/VIDEO_ID
    /// </summary>
    public static string ConvertToEmbedUrl(string input)
    {
        if (!TryExtractVideoId(input, out string id))
        {
            UnityEngine.Debug.Log("Invalid YouTube input: " + input);
            return string.Empty;
        }

        return $"https://www.youtube.com/embed/{id}?playsinline=1";
    }

    /// <summary>
    /// Convert to privacy-enhanced embed (youtube-nocookie.com).
    /// </summary>
    public static string ConvertToNoCookieEmbed(string input)
    {
        if (!TryExtractVideoId(input, out string id))
        {
            UnityEngine.Debug.Log("Invalid YouTube input: " + input);
            return string.Empty;
        }

        return $"https://www.youtube-nocookie.com/embed/{id}";
    }

    /// <summary>
    /// Convert to canonical watch URL:
    /// https://www.youtube.com/watch?v=VIDEO_ID
    /// </summary>
    public static string ConvertToWatchUrl(string input)
    {
        if (!TryExtractVideoId(input, out string id))
        {
            UnityEngine.Debug.Log("Invalid YouTube input: " + input);
            return string.Empty;
        }

        return $"https://www.youtube.com/watch?v={id}";
    }

    private static bool TryExtractVideoId(string input, out string id)
    {
        id = null;
        // Null, empty or whitespace-only input fails before any pattern is tried.
        if (string.IsNullOrWhiteSpace(input)) return false;

        input = input.Trim();

        // 1) Raw id
        Match m = IdOnlyRegex.Match(input);
        // The raw id is checked before URI parsing because a bare 11-character id is not an
        // absolute URI.
        if (m.Success)
        {
            id = m.Groups["id"].Value;
            return true;
        }

        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri)) return false;
        // Only https is accepted, so an http link fails here even when the rest of it would match.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;

        string host = uri.Host.ToLowerInvariant();

        // 2) youtu.be/<id>
        if (host == "youtu.be")
        {
            // The pattern runs on the whole trimmed input and needs exactly 11 id characters
            // followed by the end or by /, ? or #.
            m = ShareRegex.Match(input);
            if (m.Success)
            {
                id = m.Groups["id"].Value;
                return true;
            }
            return false;
        }

        // 3) youtube.com/* or www.youtube.com/*
        if (host == "youtube.com" || host == "www.youtube.com" || host.EndsWith(".youtube.com"))
        {
            // https://www.youtube.com/embed/<id>
            m = EmbedRegex.Match(input);
            if (m.Success)
            {
                id = m.Groups["id"].Value;
                return true;
            }

            // https://www.youtube.com/watch?... (canonical)
            if (WatchRegex.IsMatch(input))
            {
                var q = uri.Query; // e.g. ?v=ddePX-HMy1g
                if (!string.IsNullOrEmpty(q))
                {
                    foreach (var pair in q.TrimStart('?').Split('&', System.StringSplitOptions.None))
                    {
                        // Splitting at the first = only keeps any further = inside the value.
                        var kv = pair.Split(new[] { '=' }, 2);
                        // The key must be exactly lowercase v; other parameters are skipped.
                        if (kv.Length == 2 && kv[0] == "v")
                        {
                            var cand = Uri.UnescapeDataString(kv[1]);
                            // The first v whose unescaped value is a valid id wins, and an invalid
                            // v lets the scan continue, so "?list=x&v=abcdefghijk" yields
                            // "abcdefghijk".
                            if (IdOnlyRegex.IsMatch(cand))
                            {
                                id = cand;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        // 4) youtube-nocookie.com/embed/<id>
        if (host == "youtube-nocookie.com" || host == "www.youtube-nocookie.com")
        {
            // Unlike the youtube.com branch, only the bare and www hosts are accepted here.
            m = NoCookieEmbedRegex.Match(input);
            if (m.Success)
            {
                id = m.Groups["id"].Value;
                return true;
            }
            return false;
        }

        return false;
    }
}
}
