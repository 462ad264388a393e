using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelriRen.HallOfArms
{
    // The Norse art of the Hall of Arms, painted in code (no asset bundle): stone and gold frames,
    // a knot, the doorway and rune glyphs drawn from RuneStrokes. Each sprite is made once per
    // argument set and cached for the session.
    internal static class NorseArt
    {
        public static readonly Color Gold = new Color(0.83f, 0.66f, 0.32f, 1f);
        public static readonly Color Bone = new Color(0.88f, 0.83f, 0.71f, 1f);
        public static readonly Color StoneInk = new Color(0.17f, 0.14f, 0.11f, 1f);
        public static readonly Color RuneRed = new Color(0.64f, 0.17f, 0.11f, 1f);

        static readonly Color Lip = new Color(0.04f, 0.03f, 0.02f, 1f);
        static readonly Color Wood = new Color(0.09f, 0.07f, 0.05f, 0.96f);
        static readonly Color Well = new Color(0.05f, 0.04f, 0.03f, 0.9f);
        static readonly Color Stone = new Color(0.45f, 0.43f, 0.40f, 1f);
        static readonly Color Clear = new Color(0f, 0f, 0f, 0f);

        static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        // Sliced: the 10 px border keeps the lip and the gold rim out of the stretched centre.
        public static Sprite Panel() => Cached("Panel", () => Frame("Panel", 64, 10, Wood));

        public static Sprite Socket() => Cached("Socket", () => Frame("Socket", 32, 6, Well));

        // A soft ring, brightest 10 px in from the edge: the sliced glow sits 10 px outside what it
        // surrounds. White, so the Image colour tints it.
        public static Sprite Glow() => Cached("Glow", () =>
        {
            const int n = 40;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = C32(Color.white, Mathf.Clamp01(1f - Mathf.Abs(Edge(x, y, n, n) - 10f) / 8f));
            return Make("Glow", n, n, px, new Vector4(18f, 18f, 18f, 18f));
        });

        // Two gold rings crossed by the diagonals, for the panel corners.
        public static Sprite Knot() => Cached("Knot", () =>
        {
            const int n = 48;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x + 0.5f - n / 2f, dy = y + 0.5f - n / 2f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    bool ink = Mathf.Abs(r - 19f) < 2.2f || Mathf.Abs(r - 10f) < 2f
                        || (r < 21f && (Mathf.Abs(dx - dy) < 1.6f || Mathf.Abs(dx + dy) < 1.6f));
                    px[y * n + x] = C32(ink ? Gold : Clear);
                }
            return Make("Knot", n, n, px, Vector4.zero);
        });

        // An arch: dark stone band with a gold line, open inside.
        public static Sprite Doorway() => Cached("Doorway", () => Arch("Doorway", (x, y) =>
            !InArch(x, y, 0) ? Clear : !InArch(x, y, 2) ? Lip : !InArch(x, y, 4) ? Gold : !InArch(x, y, 7) ? Shade(Stone, 0.5f) : Clear));

        // The doorway's opening, filled white, for the Mask under the character render.
        public static Sprite DoorwayMask() => Cached("DoorwayMask", () => Arch("DoorwayMask", (x, y) =>
            InArch(x, y, 4) ? Color.white : Clear));

        public static Sprite ButtonStone() => Cached("ButtonStone", () => StoneSlab("ButtonStone", 40, 48, false));

        public static Sprite Runestone(int w, int h) => Cached("Runestone " + w + "x" + h, () => StoneSlab("Runestone", w, h, true));

        // One glyph in gold on a clear square; a glyph without strokes gives a clear square.
        public static Sprite Rune(char c, int size) => Cached("Rune " + c + " " + size, () =>
        {
            size = Mathf.Max(4, size);
            var px = new Color32[size * size];
            Glyph(px, size, size, c, 0f, size, Gold);
            return Make("Rune", size, size, px, Vector4.zero);
        });

        // A row of glyphs in one colour; characters without strokes leave a gap. An empty text is
        // the hall's title.
        public static Sprite RuneLine(string text, int size, Color color) => Cached($"RuneLine {size} {color.r} {color.g} {color.b} {color.a} {text}", () =>
        {
            if (string.IsNullOrEmpty(text)) text = RuneStrokes.Title;
            size = Mathf.Max(4, size);
            int advance = Mathf.Max(1, size * 3 / 4);
            int w = Mathf.Max(1, text.Length * advance);
            var px = new Color32[w * size];
            for (int i = 0; i < text.Length; i++)
                Glyph(px, w, size, text[i], i * advance - size / 8f, size, color);
            return Make("RuneLine", w, size, px, Vector4.zero);
        });

        // ---- painting ---------------------------------------------------

        static Sprite Cached(string key, Func<Sprite> make)
        {
            if (_cache.TryGetValue(key, out Sprite s) && s != null) return s;
            return _cache[key] = make();
        }

        static Sprite Make(string name, int w, int h, Color32[] px, Vector4 border)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "VikingOS_Norse" + name, filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(px);
            tex.Apply(false);
            Sprite s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
            s.name = tex.name;
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        // A sliced square: dark lip, 2 px gold rim, dark lip, then the fill.
        static Sprite Frame(string name, int n, int border, Color fill)
        {
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int d = Edge(x, y, n, n);
                    px[y * n + x] = C32(d < 1 ? Lip : d < 3 ? Gold : d < 4 ? Lip : fill);
                }
            return Make(name, n, n, px, new Vector4(border, border, border, border));
        }

        // Grey stone with clipped corners and a dark edge; the runestone also has a carved line.
        static Sprite StoneSlab(string name, int w, int h, bool carved)
        {
            w = Mathf.Max(8, w);
            h = Mathf.Max(8, h);
            int corner = Mathf.Min(w, h) / 6;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int d = Edge(x, y, w, h);
                    int cx = Mathf.Min(x, w - 1 - x), cy = Mathf.Min(y, h - 1 - y);
                    px[y * w + x] = C32(cx + cy < corner ? Clear
                        : d < 2 || cx + cy < corner + 2 ? Shade(Stone, 0.45f)
                        : carved && d == 5 ? Shade(Stone, 0.6f)
                        : Shade(Stone, 0.95f + 0.05f * ((x * 7 + y * 13) % 5) / 4f));
                }
            return Make(name, w, h, px, Vector4.zero);
        }

        // The doorway shape: 64 x 128, a round top over straight sides, shrunk by an inset.
        const int ArchW = 64, ArchH = 128;

        static bool InArch(int x, int y, int inset)
        {
            float r = ArchW / 2f - inset;
            float dx = x + 0.5f - ArchW / 2f, dy = y + 0.5f - (ArchH - ArchW / 2f);
            if (x < inset || x >= ArchW - inset || y < inset) return false;
            return dy <= 0f || dx * dx + dy * dy < r * r;
        }

        static Sprite Arch(string name, Func<int, int, Color> paint)
        {
            var px = new Color32[ArchW * ArchH];
            for (int y = 0; y < ArchH; y++)
                for (int x = 0; x < ArchW; x++)
                    px[y * ArchW + x] = C32(paint(x, y));
            return Make(name, ArchW, ArchH, px, Vector4.zero);
        }

        // A glyph's strokes in a square box of the given size whose left edge is at x0; the
        // strokes' y runs down from the top, the texture's up from the bottom.
        static void Glyph(Color32[] px, int w, int h, char c, float x0, int box, Color ink)
        {
            if (!RuneStrokes.TryGet(c, out float[][] strokes)) return;
            float pad = box * 0.12f, span = box - 2f * pad;
            float half = Mathf.Max(0.9f, box * 0.045f);
            foreach (float[] s in strokes)
                for (int i = 0; i + 3 < s.Length; i += 2)
                    Line(px, w, h,
                        x0 + pad + s[i] * span, h - pad - s[i + 1] * span,
                        x0 + pad + s[i + 2] * span, h - pad - s[i + 3] * span, half, ink);
        }

        // A thick segment: every pixel whose centre is within `half` of it is inked, the outer
        // half pixel faded.
        static void Line(Color32[] px, int w, int h, float ax, float ay, float bx, float by, float half, Color ink)
        {
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ax, bx) - half - 1f));
            int maxX = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(ax, bx) + half + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(ay, by) - half - 1f));
            int maxY = Mathf.Min(h - 1, Mathf.CeilToInt(Mathf.Max(ay, by) + half + 1f));
            float vx = bx - ax, vy = by - ay, len2 = vx * vx + vy * vy;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float qx = x + 0.5f - ax, qy = y + 0.5f - ay;
                    float t = len2 > 0f ? Mathf.Clamp01((qx * vx + qy * vy) / len2) : 0f;
                    float ex = qx - t * vx, ey = qy - t * vy;
                    float a = Mathf.Clamp01(half + 0.5f - Mathf.Sqrt(ex * ex + ey * ey));
                    Color32 cur = px[y * w + x];
                    if (a * 255f > cur.a) px[y * w + x] = C32(ink, a * ink.a);
                }
        }

        static int Edge(int x, int y, int w, int h) => Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));

        static Color Shade(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        static Color32 C32(Color c) => C32(c, c.a);

        static Color32 C32(Color c, float a) => new Color32(
            (byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f),
            (byte)(Mathf.Clamp01(c.b) * 255f), (byte)(Mathf.Clamp01(a) * 255f));
    }
}
