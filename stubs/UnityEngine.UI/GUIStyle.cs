// Stand-in for UnityEngine's IMGUI styles (GUIStyle, GUIStyleState, GUIContent, GUISkin, RectOffset, Font) (Unity is not available here).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public partial class Font : Object
    {
        public int fontSize = 14;
        public string[] fontNames = new string[0];
        public Font() { }
        public Font(string name) { this.name = name; }
        /// <summary>
        /// Only records the name and size in this stub; Unity loads the named font from the
        /// operating system.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(fontname) { fontSize = size }; }
        /// <summary>
        /// Always empty in this stub; Unity lists the fonts installed on the machine.
        /// </summary>
        public static string[] GetOSInstalledFontNames() { return new string[0]; }
    }

    [Serializable]
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) { return new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical); }
        public Rect Remove(Rect rect) { return new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical); }
        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
        public override string ToString() { return $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})"; }
    }

    [Serializable]
    public partial class GUIStyleState
    {
        public Texture2D background;
        public Texture2D[] scaledBackgrounds = new Texture2D[0];
        public Color textColor = Color.black;
        internal GUIStyleState Copy() { return new GUIStyleState { background = background, scaledBackgrounds = (Texture2D[])scaledBackgrounds.Clone(), textColor = textColor }; }
    }

    [Serializable]
    public partial class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) : this(text, image) { this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { if (src != null) { text = src.text; image = src.image; tooltip = src.tooltip; } }
        public static GUIContent none => new GUIContent("");
        /// The caption the host sees: the text, else the tooltip.
        internal string Caption => !string.IsNullOrEmpty(text) ? text : (tooltip ?? "");
        public override string ToString() { return Caption; }
    }

    [Serializable]
    public partial class GUIStyle
    {
        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; clipping = other.clipping;
            imagePosition = other.imagePosition; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
        }

        public static GUIStyle none => new GUIStyle { name = "none" };
        public static implicit operator GUIStyle(string str) { return GUI.skin.GetStyle(str); }

        /// Effective font size: the style's own, else the font's, else the skin default 13.
        internal float EffectiveSize => fontSize > 0 ? fontSize : (font != null && font.fontSize > 0 ? font.fontSize : 13);
        public float lineHeight => Mathf.Ceil(EffectiveSize * 1.25f);
        public bool isHeightDependantOnWidth => wordWrap && fixedHeight == 0f;
        /// <summary>
        /// Every character counts as 0.55 times the font size, so all sizes, wraps and cursor
        /// positions below are estimates; Unity measures the font's real glyphs. Example: at size
        /// 13 a character is 7.15 pixels, so a 10-character label with padding 3 is ceil(71.5) + 6
        /// = 78 wide and ceil(16.25) + 6 = 23 high.
        /// </summary>
        float CharWidth => 0.55f * EffectiveSize;

        static readonly Regex Tags = new Regex("<[^<>]*>");
        string Plain(GUIContent content)
        {
            string s = content?.text ?? "";
            return richText ? Tags.Replace(s, "") : s;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float w = Mathf.Ceil(CharWidth * longest) + padding.horizontal;
            float h = lineHeight * lines.Length + padding.vertical;
            if (content?.image != null) { w += content.image.width; h = Mathf.Max(h, content.image.height + padding.vertical); }
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            string[] lines = Plain(content).Split('\n');
            int count = 0;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            foreach (string line in lines) count += wordWrap ? WrappedLines(line, perLine) : 1;
            return lineHeight * count + padding.vertical;
        }

        static int WrappedLines(string line, int perLine)
        {
            int lines = 1, used = 0;
            foreach (string word in line.Split(' '))
            {
                int len = word.Length;
                if (used > 0 && used + 1 + len > perLine) { lines++; used = 0; }
                while (len > perLine) { lines++; len -= perLine; }
                used += (used > 0 ? 1 : 0) + len;
            }
            return lines;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            int longestWord = 0;
            foreach (string w in Plain(content).Split(' ', '\n')) longestWord = Math.Max(longestWord, w.Length);
            minWidth = wordWrap ? Mathf.Ceil(CharWidth * longestWord) + padding.horizontal : maxWidth;
        }

        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            // Only multiplies the index by the fixed character width and ignores the text, line
            // breaks and alignment, unlike Unity, which places the cursor inside the laid-out
            // text.
            return new Vector2(position.x + padding.left + CharWidth * cursorStringIndex, position.y + padding.top);
        }

        /// <summary>
        /// All Draw overloads render nothing in this stub, unlike Unity, which paints the style's
        /// background and content.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, int controlID) { }
        public override string ToString() { return "GUIStyle '" + name + "'"; }
    }

    public partial class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = Make("box", 4), label = Make("label", 3), textField = Make("textfield", 3), textArea = Make("textarea", 3),
            button = Make("button", 4), toggle = Make("toggle", 3), window = Make("window", 8), scrollView = Make("scrollview", 0),
            horizontalSlider = Make("horizontalslider", 0), horizontalSliderThumb = Make("horizontalsliderthumb", 0),
            verticalSlider = Make("verticalslider", 0), verticalSliderThumb = Make("verticalsliderthumb", 0),
            horizontalScrollbar = Make("horizontalscrollbar", 0), horizontalScrollbarThumb = Make("horizontalscrollbarthumb", 0),
            horizontalScrollbarLeftButton = Make("horizontalscrollbarleftbutton", 0), horizontalScrollbarRightButton = Make("horizontalscrollbarrightbutton", 0),
            verticalScrollbar = Make("verticalscrollbar", 0), verticalScrollbarThumb = Make("verticalscrollbarthumb", 0),
            verticalScrollbarUpButton = Make("verticalscrollbarupbutton", 0), verticalScrollbarDownButton = Make("verticalscrollbardownbutton", 0);
        public GUIStyle[] customStyles = new GUIStyle[0];

        static GUIStyle Make(string name, int pad)
        {
            var s = new GUIStyle { name = name, padding = new RectOffset(pad, pad, pad, pad), margin = new RectOffset(4, 4, 4, 4) };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            if (name == "button" || name == "box") s.alignment = TextAnchor.MiddleCenter;
            if (name == "label" || name == "textarea" || name == "box") s.wordWrap = name != "box";
            return s;
        }

        IEnumerable<GUIStyle> All()
        {
            yield return box; yield return label; yield return textField; yield return textArea; yield return button;
            yield return toggle; yield return window; yield return scrollView; yield return horizontalSlider; yield return horizontalSliderThumb;
            yield return verticalSlider; yield return verticalSliderThumb; yield return horizontalScrollbar; yield return horizontalScrollbarThumb;
            yield return horizontalScrollbarLeftButton; yield return horizontalScrollbarRightButton; yield return verticalScrollbar;
            yield return verticalScrollbarThumb; yield return verticalScrollbarUpButton; yield return verticalScrollbarDownButton;
            if (customStyles != null) foreach (GUIStyle s in customStyles) yield return s;
        }

        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in All())
                if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        public GUIStyle GetStyle(string styleName) { return FindStyle(styleName) ?? GUIStyle.none; }
    }
}
