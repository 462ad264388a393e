using SharedUI;
using UnityEngine;

namespace VelriRen.Skin
{
    /// <summary>
    /// Draws a panel's trim from the uo-art skin's container.panel art, or
    /// inventory.panel when there is none, as a nine-slice frame. When the
    /// skin is off or the picture does not fit the rectangle, the gilt frame
    /// is drawn instead.
    /// </summary>
    internal static class IxtalixTrim
    {
        /// <summary>
        /// How far in from the panel's edge the visible leather band starts,
        /// in screen pixels.
        /// </summary>
        private const float Seat = 2f;

        /// <summary>
        /// The sprite the clear margin was last measured for, and that margin.
        /// </summary>
        private static Sprite _measured;
        private static float _clear;

        /// <summary>Whether the skin is doing anything for a panel's trim.</summary>
        public static bool Active
        {
            // Loads the skin lazily through SpriteFor, like drawing does.
            get { return Art() != null; }
        }

        /// <summary>
        /// The skinned trim, or the gilt frame when the skin is off or the
        /// picture does not fit this rectangle.
        /// </summary>
        public static void DrawFrame(Rect r)
        {
            // Any failure to draw the skin falls back to the gilt frame, so the panel always gets
            // a frame.
            var art = Art();
            if (art == null || !TryDraw(art, r))
            {
                GiltFrameTheme.DrawFrame(r);
            }
        }

        /// <summary>
        /// container.panel, or inventory.panel when the skin has no
        /// container.panel.
        /// </summary>
        private static Sprite Art()
        {
            // container.panel wins whenever it has a sprite.
            var clean = UoArtSkin.SpriteFor(UoArtSkin.ContainerPanel);
            return clean ?? UoArtSkin.SpriteFor(UoArtSkin.InventoryPanel);
        }

        /// <summary>
        /// Nine pieces - four corners, four edges between them - cut out of
        /// the picture by its sprite border and drawn around the rectangle;
        /// the middle is left open.
        ///
        /// Returns false when the picture has no usable border or the
        /// rectangle is too small for it, and the caller draws the gilt frame
        /// instead.
        /// </summary>
        private static bool TryDraw(Sprite art, Rect r)
        {
            var texture = art.texture;
            if (texture == null)
            {
                return false;
            }

            var slice = art.border; // left, bottom, right, top
            // All four sides need a border; a single zero side is refused rather than drawn with a
            // missing corner.
            if (slice.x <= 0f || slice.y <= 0f || slice.z <= 0f || slice.w <= 0f)
            {
                return false; // everything scales: there are no corners to hold
            }

            var width = texture.width;
            var height = texture.height;
            if (width <= 0f || height <= 0f)
            {
                return false;
            }

            // Same fit rule as UoArtSkin.IsInset; the sprite's border can come from elsewhere, so
            // it is checked again here.
            if (slice.x + slice.z >= width || slice.y + slice.w >= height)
            {
                return false; // the corners meet before the middle does
            }

            // The painted leather may start a few transparent pixels in from
            // the picture's edge. Measure that lead-in and scale so the
            // visible band is 16 pixels wide; a visible band under four
            // pixels is taken as a miss and the whole slice is used.
            var clear = ClearMargin(art, texture, slice.x);
            var left = slice.x - clear; // the painted part of the left slice
            if (left < 4f)
            {
                clear = 0f;
                left = slice.x;
            }
            // Reached only when slice.x itself is zero or less, which the border check above
            // already refuses.
            if (left <= 0f)
            {
                return false;
            }

            // Scale makes the painted part of the left slice 16 pixels: slice.x 24 with clear 8
            // gives left 16 and scale 1, so cLeft is 24.
            var scale = 16f / left;
            var cLeft = slice.x * scale;
            var cBottom = slice.y * scale;
            var cRight = slice.z * scale;
            var cTop = slice.w * scale;

            // Each side is pushed out by its scaled slice less the visible band and seat, so the
            // transparent lead-in falls outside r. With cLeft 24, the left edge moves 24 - 18 = 6
            // pixels left.
            var grown = Rect.MinMaxRect(
                r.xMin - (cLeft - (16f + Seat)),
                r.yMin - (cTop - (16f + Seat)),
                r.xMax + (cRight - (16f + Seat)),
                r.yMax + (cBottom - (16f + Seat)));

            // The middle must be wider than zero, or the opposite corners would overlap.
            if (grown.width <= cLeft + cRight || grown.height <= cTop + cBottom)
            {
                return false; // too small to give two opposite corners
            }

            // UVs run bottom-up in texture space, so v1 to 1 is the top strip.
            var u0 = slice.x / width;
            var u1 = (width - slice.z) / width;
            var v0 = slice.y / height;
            var v1 = (height - slice.w) / height;

            var middleWidth = grown.width - cLeft - cRight;
            var middleHeight = grown.height - cBottom - cTop;

            // Corners.
            Piece(new Rect(grown.x, grown.y, cLeft, cTop), texture, new Rect(0f, v1, u0, 1f - v1));
            Piece(new Rect(grown.xMax - cRight, grown.y, cRight, cTop), texture, new Rect(u1, v1, 1f - u1, 1f - v1));
            Piece(new Rect(grown.x, grown.yMax - cBottom, cLeft, cBottom), texture, new Rect(0f, 0f, u0, v0));
            Piece(new Rect(grown.xMax - cRight, grown.yMax - cBottom, cRight, cBottom), texture, new Rect(u1, 0f, 1f - u1, v0));

            // Edges: one band of sliced pixels stretched along each side.
            Piece(new Rect(grown.x + cLeft, grown.y, middleWidth, cTop), texture, new Rect(u0, v1, u1 - u0, 1f - v1));
            Piece(new Rect(grown.x + cLeft, grown.yMax - cBottom, middleWidth, cBottom), texture, new Rect(u0, 0f, u1 - u0, v0));
            Piece(new Rect(grown.x, grown.y + cTop, cLeft, middleHeight), texture, new Rect(0f, v0, u0, v1 - v0));
            Piece(new Rect(grown.xMax - cRight, grown.y + cTop, cRight, middleHeight), texture, new Rect(u1, v0, 1f - u1, v1 - v0));

            return true;
        }

        /// <summary>
        /// How many pixels in from the left edge, at half height and up to
        /// limit, the first mostly opaque pixel sits. Zero when none is found
        /// or the pixels cannot be read. Measured once per sprite.
        /// </summary>
        private static float ClearMargin(Sprite art, Texture2D texture, float limit)
        {
            // Keyed by sprite reference only; a new sprite from a Reset is measured afresh.
            if (art == _measured)
            {
                return _clear;
            }

            _measured = art;
            _clear = 0f;

            try
            {
                var row = texture.height / 2;
                // Scans at most limit pixels, so only the left slice is searched.
                for (int to = (int)Mathf.Min(limit, texture.width), x = 0; x < to; x++)
                {
                    // The first pixel over half opacity counts as painted.
                    if (texture.GetPixel(x, row).a > 0.5f)
                    {
                        _clear = x;
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
                _clear = 0f;
            }

            return _clear;
        }

        private static void Piece(Rect to, Texture2D texture, Rect uv)
        {
            // alphaBlend true keeps the transparent lead-in and the open middle see-through.
            GUI.DrawTextureWithTexCoords(to, texture, uv, true);
        }
    }
}
