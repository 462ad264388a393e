using System.Globalization;
using System.Text.RegularExpressions;

namespace VelriRen.ChatOverhaul
{
    // Share ids travel inside chat text between two private-use sentinels. Rendering swaps a
    // sentinel-wrapped id for a link fragment built with escaped brackets, so only this code can
    // produce live markup; the chat log and world text get plain forms.
    internal static class ItemShareProtocol
    {
        public const string LinkIdPrefix = "VikingOS_item:";

        private static readonly char SentinelStart = '\uE000';
        private static readonly char SentinelEnd = '\uE001';
        internal static readonly char EscapedOpen = '\uE002';
        internal static readonly char EscapedClose = '\uE003';

        /// <summary>
        /// Hex digits, letters and dashes only; a wrapped id with any other character is left
        /// untouched in the text.
        /// </summary>
        private static readonly Regex SentinelPattern = new Regex(
            "\uE000([A-Za-z0-9-]+)\uE001", RegexOptions.Compiled);
        private static readonly Regex EscapedTagPattern = new Regex(
            "\uE002[^\uE003]*\uE003", RegexOptions.Compiled);

        public static string Wrap(string shareId)
        {
            return SentinelStart + shareId + SentinelEnd;
        }

        public static bool ContainsShare(string text)
        {
            return text != null && text.IndexOf(SentinelStart) >= 0;
        }

        // Replaces every wrapped share id with its displayable fragment. An id whose origin is not
        // the message's sender is treated as replayed or spoofed and shown as plain text.
        public static string ResolveLinks(string text, long senderId)
        {
            if (!ContainsShare(text))
            {
                return text;
            }
            return SentinelPattern.Replace(text, match =>
            {
                string shareId = match.Groups[1].Value;
                // The origin check runs before the GIF branch, so GIF and item shares get the same
                // check.
                if (!TryGetOriginId(shareId, out long originId))
                {
                    Diagnostics.Trace(() =>
                        "share \"" + shareId + "\" rejected: id carries no parseable origin.");
                    return "[shared item]";
                }
                if (originId != senderId)
                {
                    Diagnostics.Trace(() =>
                        "share \"" + shareId + "\" rejected: minted by " + originId.ToString("x")
                        + " but the message came from " + senderId.ToString("x")
                        + " (replayed or spoofed).");
                    return "[shared item]";
                }
                if (GifShareProtocol.IsGifId(shareId))
                {
                    return GifShareProtocol.ResolveFragment(shareId);
                }
                if (ItemShareCache.TryGet(shareId, out ItemShareEntry entry) && entry.DisplayName != null)
                {
                    Diagnostics.Trace(() =>
                        "share \"" + shareId + "\" resolved to \"" + entry.DisplayName + "\" ("
                        + entry.PrefabName + ").");
                    string icon = ItemIconSprites.TryGetSpriteName(entry, out string spriteName)
                        ? EscapedOpen + "sprite name=\"" + spriteName + "\"" + EscapedClose
                        : "✦";
                    return EscapedOpen + "link=\"" + LinkIdPrefix + shareId + "\"" + EscapedClose
                        + icon + " " + entry.DisplayName + EscapedOpen + "/link" + EscapedClose;
                }
                Diagnostics.Trace(() =>
                    "share \"" + shareId + "\" has no cache entry - message did not arrive via "
                    + "VikingOS_ChatItem.");
                return "[shared item]";
            });
        }

        private static bool NeedsOutputPass(string text)
        {
            return text != null
                && (text.IndexOf(EscapedOpen) >= 0 || text.IndexOf(SentinelStart) >= 0);
        }

        // The chat log gets real tags back and a plain marker for unresolved shares.
        public static string ForChatLog(string text)
        {
            if (!NeedsOutputPass(text))
            {
                return text;
            }
            // Sentinels are replaced before the escapes are turned back into brackets, so a
            // leftover id becomes the marker and never a tag.
            text = SentinelPattern.Replace(text, "[shared item]");
            return text.Replace(EscapedOpen, '<').Replace(EscapedClose, '>');
        }

        // World text (speech bubbles) gets no markup at all.
        public static string ForWorldText(string text)
        {
            if (!NeedsOutputPass(text))
            {
                return text;
            }
            text = SentinelPattern.Replace(text, "[shared item]");
            // Strips every escaped tag, including the link and the colour, leaving only the
            // visible words.
            return EscapedTagPattern.Replace(text, string.Empty);
        }

        // The origin id is the hex number before the first dash.
        public static bool TryGetOriginId(string shareId, out long originId)
        {
            originId = 0L;
            if (string.IsNullOrEmpty(shareId))
            {
                return false;
            }
            int dash = shareId.IndexOf('-');
            // A dash at index 0 or no dash at all means there is no origin; "-5" is not parsed as
            // a negative id.
            if (dash <= 0)
            {
                return false;
            }
            return long.TryParse(shareId.Substring(0, dash), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out originId);
        }

        public static bool TryGetShareIdFromLinkId(string linkId, out string shareId)
        {
            // This prefix match is culture-sensitive, unlike the GIF one.
            if (linkId != null && linkId.StartsWith(LinkIdPrefix))
            {
                shareId = linkId.Substring(LinkIdPrefix.Length);
                return true;
            }
            shareId = null;
            return false;
        }
    }
}
