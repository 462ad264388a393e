using VelriRen.Skin;
using SharedUI;
using UnityEngine;

namespace VelriRen.ChatOverhaul
{
    /// <summary>
    /// GIF/image preview card, drawn near the pointer or anchored above a rect.
    /// </summary>
    internal static class MediaPopup
    {
        private const float Pad = 6f;

        /// <summary>
        /// Draws a preview card near the mouse. Returns the rect so a caller can stack
        /// a second preview under the first; most callers ignore it.
        /// </summary>
        public static Rect DrawNearPointer(GifAsset asset, float maxSide)
        {
            if (asset == null)
            {
                return default;
            }

            Vector3 mouse = Input.mousePosition;
            // Offset 16 px right and down from the pointer; y is flipped because Input measures
            // from the bottom and IMGUI from the top.
            return Draw(asset, new Vector2(mouse.x + 16f, Screen.height - mouse.y + 16f), maxSide, null);
        }

        /// <summary>
        /// Draws a preview card for <paramref name="asset"/> ANCHORED ABOVE
        /// <paramref name="anchor"/> rather than at the mouse.
        /// </summary>
        public static Rect DrawAbove(GifAsset asset, Rect anchor, float maxSide)
        {
            if (asset == null)
            {
                return default;
            }

            // The anchor's top-left is passed as origin; Draw only uses its x when placing above.
            return Draw(asset, new Vector2(anchor.x, anchor.y), maxSide, anchor);
        }

        /// <param name="above">
        /// When set, the card is placed ABOVE this rect, aligned to its left edge, and dropped
        /// below it only if there is no room above. <c>origin</c> is the anchor for every
        /// caller that has no rect to sit on top of.
        /// </param>
        private static Rect Draw(GifAsset asset, Vector2 origin, float maxSide, Rect? above)
        {
            // Stamped on every draw, so an asset that is on screen counts as recently used.
            asset.LastUsed = Time.unscaledTime;

            // Decide the size BEFORE placing the rect. Scale targets the longest side, clamped
            // (0.25-6x) so any asset lands readable.
            float contentWidth;
            float contentHeight;
            string placeholder = null;

            if (asset.State == GifAssetState.Ready && asset.Current != null)
            {
                // Advance is called once per draw, so animation speed follows how often the card
                // is drawn.
                asset.Advance();
                float side = GiltFrameTheme.S(maxSide);
                // The floor of 1 avoids a division by zero for a zero-sized asset.
                float longest = Mathf.Max(1f, Mathf.Max(asset.Width, asset.Height));
                // E.g. maxSide 200 scaled to 200 and a 50 px asset gives 4x; a 2000 px asset gives
                // 0.1, clamped to 0.25.
                float scale = Mathf.Clamp(side / longest, 0.25f, 6f);
                contentWidth = asset.Width * scale;
                contentHeight = asset.Height * scale;
            }
            else
            {
                placeholder = asset.State == GifAssetState.Failed ? "GIF unavailable" : "loading...";
                contentWidth = GiltFrameTheme.S(150f);
                contentHeight = GiltFrameTheme.S(34f);
            }

            // A caption strip below the art credits where the asset came from.
            float captionHeight = placeholder == null && asset.Credit != null ? GiltFrameTheme.S(16f) : 0f;
            float cardWidth = contentWidth + Pad * 2f;
            float cardHeight = contentHeight + Pad * 2f + captionHeight;

            Rect rect;
            if (above.HasValue)
            {
                Rect anchor = above.Value;
                // Placed 8 px above the anchor; if that goes off the top, 8 px below it instead.
                float aboveY = anchor.y - cardHeight - 8f;
                if (aboveY < 0f)
                {
                    aboveY = anchor.yMax + 8f; // no room up top - drop it under
                }

                rect = new Rect(
                    Mathf.Clamp(origin.x, 0f, Mathf.Max(0f, Screen.width - cardWidth)),
                    Mathf.Clamp(aboveY, 0f, Mathf.Max(0f, Screen.height - cardHeight)),
                    cardWidth,
                    cardHeight);
            }
            else
            {
                rect = new Rect(
                    Mathf.Clamp(origin.x, 0f, Mathf.Max(0f, Screen.width - cardWidth)),
                    Mathf.Clamp(origin.y, 0f, Mathf.Max(0f, Screen.height - cardHeight)),
                    cardWidth,
                    cardHeight);
            }

            GiltFrameTheme.DrawFill(rect, new Color(0f, 0f, 0f, 0.82f));
            GiltFrameTheme.DrawOutline(rect, GiltFrameTheme.Gold, 1f);

            if (placeholder != null)
            {
                GiltFrameTheme.DrawShadowed(
                    new Rect(rect.x + Pad, rect.y + Pad, contentWidth, contentHeight),
                    placeholder,
                    GiltFrameTheme.Note);
                // Placeholders return before the texture and caption, since Current may be null
                // here.
                return rect;
            }

            GUI.DrawTexture(
                new Rect(rect.x + Pad, rect.y + Pad, contentWidth, contentHeight),
                asset.Current,
                ScaleMode.StretchToFill,
                alphaBlend: true);

            if (captionHeight > 0f)
            {
                GiltFrameTheme.DrawShadowed(
                    new Rect(rect.x + Pad, rect.yMax - captionHeight - 2f, contentWidth, captionHeight),
                    "via " + asset.Credit,
                    GiltFrameTheme.Note);
            }

            return rect;
        }
    }
}
