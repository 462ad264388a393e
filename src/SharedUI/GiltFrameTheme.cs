using UnityEngine;

namespace SharedUI
{
    /// <summary>
    /// The IMGUI theme every window draws through: styles, colours and small generated textures,
    /// all built from one <see cref="ThemeOptions"/> and rebuilt only when those options change.
    /// Until EnsureBuilt is first called, ThemeOptions.Default is used.
    /// </summary>
    internal static class GiltFrameTheme
    {
        /// <summary>Window border width in pixels; callers lay out against this unscaled 18.</summary>
        private const float Edge = 18f;

        private static bool _built;
        private static ThemeOptions _options;
        private static float _scale = 1f;
        private static float _titleHeight;
        private static Color _metal, _deep, _bright, _panel, _text, _muted;
        private static Texture2D _white, _disc, _rule, _corner;
        private static GUIStyle _title, _subTitle, _header, _button, _primary, _field, _note, _row, _key, _value, _footer;

        /// <summary>
        /// Builds the theme for these options, unless it was last built for equal options. A
        /// rebuild always makes new GUIStyle objects, since callers cache copies by reference.
        /// </summary>
        public static void EnsureBuilt(ThemeOptions o)
        {
            if (_built && o.Equals(_options)) return;
            _built = true;
            _options = o;
            _scale = o.Scale > 0f ? o.Scale : 1f;
            _metal = Opaque(o.Metal);
            _deep = o.DeriveTones ? new Color(_metal.r * 0.32f, _metal.g * 0.32f, _metal.b * 0.32f, 1f) : Opaque(o.Deep);
            _bright = o.DeriveTones ? Color.Lerp(_metal, Color.white, 0.6f) : Opaque(o.Bright);
            _panel = new Color(o.Panel.r, o.Panel.g, o.Panel.b, Mathf.Clamp01(o.PanelOpacity));
            _text = o.Text;
            _muted = o.MutedText;

            if (_white == null)
            {
                _white = Mask(1, (x, y) => 1f);
                _disc = Mask(16, (x, y) => Mathf.Clamp01(7.5f - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(8f, 8f))));
                _rule = Mask(32, (x, y) => Mathf.Clamp01(Mathf.Min(x + 0.5f, 31.5f - x) / 8f));
            }
            _corner = Tex(16, Ornament(o.Frame));

            _title = Text(20, o.TitleDelta, _bright, TextAnchor.MiddleLeft, FontStyle.Bold);
            _subTitle = Text(16, o.SubTitleDelta, _metal, TextAnchor.UpperLeft, FontStyle.Bold);
            _header = Text(15, o.HeaderDelta, _metal, TextAnchor.MiddleLeft, FontStyle.Bold);
            _note = Text(13, 0, _muted, TextAnchor.UpperLeft, FontStyle.Normal);
            _note.wordWrap = true;
            _key = Text(14, 0, _muted, TextAnchor.MiddleLeft, FontStyle.Normal);
            _value = Text(14, 0, _text, TextAnchor.MiddleLeft, FontStyle.Normal);
            _footer = Text(12, o.FooterDelta, _muted, TextAnchor.MiddleCenter, FontStyle.Italic);
            _row = Boxed(Text(14, o.RowDelta, _text, TextAnchor.MiddleLeft, FontStyle.Normal),
                new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0f), Metal(0.22f), Metal(0.55f));
            _button = Boxed(Text(14, o.ButtonDelta, _bright, TextAnchor.MiddleCenter, FontStyle.Bold),
                Mix(_deep, _panel, 0.5f), _metal, Mix(_deep, _metal, 0.35f), _bright);
            _primary = Boxed(Text(14, o.ButtonDelta, Mix(_deep, Color.black, 0.5f), TextAnchor.MiddleCenter, FontStyle.Bold),
                _metal, _bright, Mix(_metal, _bright, 0.4f), Color.white);
            _field = Boxed(Text(14, o.FieldDelta, _text, TextAnchor.MiddleLeft, FontStyle.Normal),
                new Color(0f, 0f, 0f, 0.45f), MetalDeep(1f), new Color(0f, 0f, 0f, 0.55f), _metal);
            _field.focused.background = _field.hover.background;
            _field.focused.textColor = _text;
            _titleHeight = 20f + Mathf.Ceil(_title.fontSize * 1.5f);
        }

        private static void Ready()
        {
            if (!_built) EnsureBuilt(ThemeOptions.Default);
        }

        /// <summary>Scales a length by the theme scale.</summary>
        public static float S(float v) { Ready(); return v * _scale; }

        /// <summary>Height of the title row below the top border: a 20 px plate margin plus one title line.</summary>
        public static float TitleHeight { get { Ready(); return _titleHeight; } }

        public static GUIStyle Title { get { Ready(); return _title; } }
        public static GUIStyle SubTitle { get { Ready(); return _subTitle; } }
        public static GUIStyle Header { get { Ready(); return _header; } }
        public static GUIStyle Button { get { Ready(); return _button; } }
        public static GUIStyle Primary { get { Ready(); return _primary; } }
        public static GUIStyle Field { get { Ready(); return _field; } }
        public static GUIStyle Note { get { Ready(); return _note; } }
        public static GUIStyle Row { get { Ready(); return _row; } }
        public static GUIStyle Key { get { Ready(); return _key; } }
        public static GUIStyle Value { get { Ready(); return _value; } }
        public static GUIStyle Footer { get { Ready(); return _footer; } }

        public static Color Gold { get { Ready(); return _metal; } }
        public static Color GoldBright { get { Ready(); return _bright; } }
        public static Color Parchment { get { Ready(); return _text; } }
        public static Color Muted { get { Ready(); return _muted; } }
        public static Color Metal(float a) { Ready(); return new Color(_metal.r, _metal.g, _metal.b, a); }
        public static Color MetalBright(float a) { Ready(); return new Color(_bright.r, _bright.g, _bright.b, a); }
        public static Color MetalDeep(float a) { Ready(); return new Color(_deep.r, _deep.g, _deep.b, a); }

        public static void DrawFill(Rect r, Color c) { Ready(); Draw(r, _white, c); }

        /// <summary>An outline of the given thickness drawn inside the rectangle.</summary>
        public static void DrawOutline(Rect r, Color c, float t)
        {
            DrawFill(new Rect(r.x, r.y, r.width, t), c);
            DrawFill(new Rect(r.x, r.yMax - t, r.width, t), c);
            DrawFill(new Rect(r.x, r.y + t, t, r.height - 2f * t), c);
            DrawFill(new Rect(r.xMax - t, r.y + t, t, r.height - 2f * t), c);
        }

        /// <summary>A label with a dark copy one pixel down and right behind it.</summary>
        public static void DrawShadowed(Rect r, string text, GUIStyle style)
        {
            Color was = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.7f * was.a);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
            style.normal.textColor = was;
            GUI.Label(r, text, style);
        }

        public static void DrawPanelFill(Rect r) { Ready(); DrawFill(r, _panel); }

        /// <summary>A metal line that fades out at both ends.</summary>
        public static void DrawRule(Rect r) { Ready(); Draw(r, _rule, Metal(0.8f)); }

        public static void DrawInset(Rect r)
        {
            DrawFill(r, new Color(0f, 0f, 0f, 0.35f));
            DrawFill(new Rect(r.x, r.y, r.width, 2f), new Color(0f, 0f, 0f, 0.3f));
            DrawOutline(r, MetalDeep(0.9f), 1f);
        }

        public static void DrawDot(Rect r, Color c) { Ready(); Draw(r, _disc, c); }

        public static void DrawSelection(Rect r)
        {
            DrawFill(r, Metal(0.22f));
            DrawOutline(r, Metal(0.6f), 1f);
        }

        /// <summary>The border band of a window in the configured frame style, with ornamented corners.</summary>
        public static void DrawFrame(Rect r)
        {
            Ready();
            FrameStyle style = _options.Frame;
            DrawOutline(r, MetalDeep(1f), 1f);
            Rect band = Inset(r, 2f);
            DrawOutline(band, Metal(1f), style == FrameStyle.Ironbound ? 6f : 3f);
            if (style == FrameStyle.Gilt) DrawOutline(Inset(r, 7f), MetalBright(0.9f), 1f);
            if (style == FrameStyle.Serpent) DrawOutline(Inset(r, 6f), MetalDeep(0.9f), 2f);
            if (style == FrameStyle.Runic || style == FrameStyle.Ironbound)
            {
                // Runic notches or iron rivets along the long edges, one every 32 pixels.
                for (float x = r.x + 32f; x < r.xMax - 32f; x += 32f)
                {
                    Rect top = new Rect(x - 2f, r.y + 3f, 4f, 4f), bottom = new Rect(x - 2f, r.yMax - 7f, 4f, 4f);
                    if (style == FrameStyle.Runic) { DrawFill(top, _bright); DrawFill(bottom, _bright); }
                    else { DrawDot(top, _bright); DrawDot(bottom, _bright); }
                }
            }
            DrawOutline(Inset(r, Edge - 1f), MetalDeep(0.8f), 1f);
            float c = 16f;
            Draw(new Rect(r.x, r.y, c, c), _corner, Color.white);
            Draw(new Rect(r.xMax - c, r.y, c, c), _corner, Color.white);
            Draw(new Rect(r.x, r.yMax - c, c, c), _corner, Color.white);
            Draw(new Rect(r.xMax - c, r.yMax - c, c, c), _corner, Color.white);
        }

        /// <summary>A whole framed window: panel, frame, title and the rule below it.</summary>
        public static void DrawWindow(Rect r, string title)
        {
            DrawPanelFill(r);
            DrawFrame(r);
            DrawShadowed(new Rect(r.x + 32f, r.y + 26f, r.width - 64f, TitleHeight - 20f), title, Title);
            DrawRule(new Rect(r.x + 40f, r.y + Edge + TitleHeight - 12f, r.width - 80f, 1f));
        }

        /// <summary>The content area of a window: inside the border, below the title row, above the footer line.</summary>
        public static Rect Body(Rect r)
        {
            float side = Edge + S(14f), top = Edge + TitleHeight, bottom = Edge + S(12f);
            return new Rect(r.x + side, r.y + top, r.width - 2f * side, r.height - top - bottom);
        }

        /// <summary>The status line under the body, reaching into the bottom border.</summary>
        public static Rect FooterLine(Rect r)
        {
            Rect b = Body(r);
            return new Rect(b.x, b.yMax, b.width, S(12f) + 8f);
        }

        private static void Draw(Rect r, Texture2D tex, Color c)
        {
            Color was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, tex);
            GUI.color = was;
        }

        private static Rect Inset(Rect r, float d) { return new Rect(r.x + d, r.y + d, r.width - 2f * d, r.height - 2f * d); }

        private static Color Opaque(Color c) { return new Color(c.r, c.g, c.b, 1f); }

        private static Color Mix(Color a, Color b, float t) { Color m = Color.Lerp(a, b, t); m.a = 1f; return m; }

        /// <summary>The corner ornament for a frame style, as colour per pixel of a 16x16 tile (0..15, y from the top).</summary>
        private static System.Func<int, int, Color> Ornament(FrameStyle style)
        {
            Color clear = new Color(0f, 0f, 0f, 0f), deep = _deep, metal = _metal, bright = _bright;
            return (x, y) =>
            {
                float dx = Mathf.Abs(x - 7.5f), dy = Mathf.Abs(y - 7.5f), d = Mathf.Sqrt(dx * dx + dy * dy);
                switch (style)
                {
                    case FrameStyle.Runic:   // a square stud with a cross cut in it
                        if (dx > 7f || dy > 7f) return deep;
                        return dx < 1f || dy < 1f ? deep : metal;
                    case FrameStyle.Serpent: // a coiled ring
                        return d > 7.5f ? clear : d > 6f ? deep : d > 3.5f ? metal : d > 2f ? deep : bright;
                    case FrameStyle.Ironbound: // an iron plate with a rivet
                        return dx > 6.5f || dy > 6.5f ? deep : d < 2.5f ? bright : Mix(deep, metal, 0.5f);
                    default:                 // Gilt: a diamond boss
                        float m = dx + dy;
                        return m > 8f ? clear : m > 6.5f ? deep : m > 3f ? metal : bright;
                }
            };
        }

        /// <summary>A square white texture whose alpha comes from the function; drawn tinted.</summary>
        private static Texture2D Mask(int size, System.Func<int, int, float> alpha)
        {
            return Tex(size, (x, y) => new Color(1f, 1f, 1f, alpha(x, y)));
        }

        private static Texture2D Tex(int size, System.Func<int, int, Color> pixel)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            var px = new Color32[size * size];
            // Texture rows run bottom-up, the pixel function top-down.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) px[(size - 1 - y) * size + x] = pixel(x, y);
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        /// <summary>An 8x8 bordered tile, drawn nine-sliced through the style's 2 px border.</summary>
        private static Texture2D Box(Color fill, Color edge)
        {
            return Tex(8, (x, y) => x < 1 || y < 1 || x > 6 || y > 6 ? edge : fill);
        }

        private static GUIStyle Text(int size, int delta, Color colour, TextAnchor anchor, FontStyle font)
        {
            var s = new GUIStyle
            {
                fontSize = Mathf.Max(6, Mathf.RoundToInt((size + _options.BodyDelta + delta) * _scale)),
                fontStyle = font,
                alignment = anchor,
                richText = true,
                padding = new RectOffset(4, 4, 2, 2)
            };
            s.normal.textColor = colour;
            s.hover.textColor = colour;
            s.active.textColor = colour;
            return s;
        }

        private static GUIStyle Boxed(GUIStyle s, Color fill, Color edge, Color hoverFill, Color hoverEdge)
        {
            s.border = new RectOffset(2, 2, 2, 2);
            s.normal.background = Box(fill, edge);
            s.hover.background = Box(hoverFill, hoverEdge);
            s.active.background = s.hover.background;
            s.padding = new RectOffset(8, 8, 3, 3);
            return s;
        }
    }
}
