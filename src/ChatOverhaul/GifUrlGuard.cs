using System;
using System.Text;
using System.Text.RegularExpressions;

namespace VelriRen.ChatOverhaul
{
    // The URL embedded in a GIF share package is validated at BOTH ends - the sender rebuilds it
    // here before anything is put on the wire, and each receiver rebuilds it from the wire before
    // it is cached - so a modified client still cannot push tracking URLs, foreign hosts or rich
    // text at anyone.
    internal static class GifUrlGuard
    {
        // KLIPY's media CDN hosts. Media files only ever live here.
        private static readonly string[] MediaHosts =
        {
            "static.klipy.com", "static1.klipy.com", "static2.klipy.com",
        };

        // KLIPY's API host.
        public const string ApiHost = "api.klipy.com";

        /// <summary>
        /// Checked before Uri parsing, so oversized strings never reach the parser.
        /// </summary>
        public const int MaxUrlLength = 300;

        // Letters, digits, dot, underscore, slash and dash only. No query string, no fragment,
        // no percent-encoding: a relayed URL is meant to be boring.
        private static readonly Regex PathPattern = new Regex(
            @"^/[A-Za-z0-9._/\-]{1,260}$", RegexOptions.Compiled);

        // KLIPY slugs: letters, digits, underscores and dashes, short.
        private static readonly Regex SlugPattern = new Regex(
            @"^[A-Za-z0-9_\-]{1,100}$", RegexOptions.Compiled);

        /// <summary>
        /// Same idea as the patterns above, but tilde is also allowed and the length is 8 to 200.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex(
            @"^[A-Za-z0-9._~\-]{8,200}$", RegexOptions.Compiled);

        // Accept a wire URL and return the rebuilt canonical form, or null. Rebuilding (rather
        // than validating the original string) means what is cached/sent is never attacker bytes.
        public static bool TryMedia(string url, string wantedExtension, out string clean)
        {
            clean = null;
            if (string.IsNullOrEmpty(url) || url.Length > MaxUrlLength)
            {
                return false;
            }
            // Raw-string checks come before Uri parsing because Uri normalises dot segments and
            // percent-escapes, which would hide them from the later path check.
            if (url.IndexOf("..", StringComparison.Ordinal) >= 0
                || url.IndexOf('%') >= 0
                || url.IndexOf('\\') >= 0)
            {
                return false;
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            {
                return false;
            }
            // Rejects any explicit port other than 443, so the rebuild can drop the port.
            if (!uri.IsDefaultPort)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }
            // Uri already lowercases the host; lowercasing again keeps the exact-match lookup
            // independent of that.
            string host = uri.Host.ToLowerInvariant();
            if (Array.IndexOf(MediaHosts, host) < 0)
            {
                return false;
            }
            // The pattern caps the path at 260 characters after the slash and forbids query and
            // percent characters, so the rebuilt URL keeps to this character set.
            string path = uri.AbsolutePath;
            if (!PathPattern.IsMatch(path) || path.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            if (wantedExtension != null
                && !path.EndsWith(wantedExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Canonical rebuild: https scheme, lowercased known host, no port, the raw path.
            clean = "https://" + host + path;
            return true;
        }

        public static bool IsSlug(string slug)
        {
            return slug != null && SlugPattern.IsMatch(slug);
        }

        public static bool IsKey(string key)
        {
            return key != null && KeyPattern.IsMatch(key);
        }

        // User-shared display string (reaches a log line and possibly a card): whitespace runs
        // collapse to single spaces, and control characters, surrogates and angle brackets are
        // dropped, so rich-text markup becomes inert plain text, never a live tag.
        public static string Title(string raw, int max)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "GIF";
            }
            StringBuilder sb = new StringBuilder(Math.Min(raw.Length, max + 1));
            bool pendingSpace = false;
            bool truncated = false;
            foreach (char c in raw)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Leading whitespace never sets pendingSpace, and trailing whitespace is
                    // dropped because a space is only emitted before a later character.
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (char.IsControl(c) || char.IsSurrogate(c) || c == '<' || c == '>')
                {
                    continue;
                }
                // Private-use glyphs carry the chat's own sentinels and escapes - never let a
                // title smuggle one in.
                if (c >= '\uE000' && c <= '\uF8FF')
                {
                    continue;
                }
                // The pending space counts toward max. Example: max 48 with 47 characters and a
                // pending space gives 49 > 48, so the text is cut and "…" is added, making at most
                // max + 1 characters.
                if (sb.Length + (pendingSpace ? 2 : 1) > max)
                {
                    truncated = true;
                    break;
                }
                if (pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = false;
                }
                sb.Append(c);
            }
            // A title made only of dropped characters falls back to "GIF", the same as a blank
            // one.
            if (sb.Length == 0)
            {
                return "GIF";
            }
            return truncated ? sb + "…" : sb.ToString();
        }
    }
}
