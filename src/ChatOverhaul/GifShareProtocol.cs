using System;

namespace VelriRen.ChatOverhaul
{
    // GIF shares reuse the item-share pipeline: the card travels inside the chat text as an
    // item-share fragment whose id carries the "-g" marker. ItemShareProtocol.ResolveLinks
    // intercepts on IsGifId, after the origin-id-vs-sender check has already run, so GIF
    // shares get the same authentication as item shares.
    internal static class GifShareProtocol
    {
        // Prefix of the link id in the rendered card: "VikingOS_gif:<shareId>".
        public const string LinkIdPrefix = "VikingOS_gif:";

        private const string LinkColour = "#9FD8FF";

        // "<hex origin id>-g<hex counter>", so GIF ids are always distinguishable from item-share
        // ids while still carrying the origin ItemShareProtocol.TryGetOriginId reads.
        public static string MakeId(long originId, long counter)
        {
            // Example: origin 0x1a2b and counter 3 give "1a2b-g3". Hex carries no dash, so the
            // first dash always separates the origin from the "g" marker.
            return originId.ToString("x") + "-g" + counter.ToString("x");
        }

        public static bool IsGifId(string shareId)
        {
            if (string.IsNullOrEmpty(shareId))
            {
                return false;
            }
            int dash = shareId.IndexOf('-');
            // Needs at least one character before the dash and a 'g' right after it, so "-g1" and
            // "abc-" are not GIF ids.
            return dash > 0 && dash + 1 < shareId.Length && shareId[dash + 1] == 'g';
        }

        public static bool TryGetGifIdFromLinkId(string linkId, out string gifId)
        {
            // Ordinal comparison keeps the prefix match independent of the current culture.
            if (linkId != null && linkId.StartsWith(LinkIdPrefix, StringComparison.Ordinal))
            {
                gifId = linkId.Substring(LinkIdPrefix.Length);
                return true;
            }
            gifId = null;
            return false;
        }

        // Called from ItemShareProtocol.ResolveLinks when it sees a GIF id. Produces the
        // displayable fragment from the cache; an id this client never received reduces to a
        // plain "[GIF]" marker.
        public static string ResolveFragment(string shareId)
        {
            if (!GifShareCache.TryGet(shareId, out GifShareEntry entry))
            {
                Diagnostics.Trace(() =>
                    "gif share \"" + shareId + "\" has no cache entry - the message did not "
                    + "arrive via VikingOS_ChatGif.");
                // The id already passed the origin check in ResolveLinks, so this fallback only
                // covers an entry that was never cached or has since been evicted.
                return "[GIF]";
            }
            // Escaped brackets rather than '<' and '>' so the fragment stays inert until the
            // output pass turns it into real tags; a title cannot contain these escapes because
            // Title drops private-use characters.
            char open = ItemShareProtocol.EscapedOpen;
            char close = ItemShareProtocol.EscapedClose;
            return FormattableString.Invariant(
                    $"{open}link=\"{LinkIdPrefix}{shareId}\"{close}")
                + FormattableString.Invariant(
                    $"{open}color={LinkColour}{close}:clapper: {entry.Title}{open}/color{close}")
                + FormattableString.Invariant($"{open}/link{close}");
        }
    }
}
