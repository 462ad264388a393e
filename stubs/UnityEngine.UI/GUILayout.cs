// Stand-in for UnityEngine's GUILayout (Unity is not available here): a simple automatic layout that stacks
// controls vertically or horizontally and hands the rects to GUI, which records them.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GUILayoutOption
    {
        internal enum Type { FixedWidth, FixedHeight, MinWidth, MaxWidth, MinHeight, MaxHeight, StretchWidth, StretchHeight }
        internal readonly Type type;
        internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }

    public static partial class GUILayout
    {
        sealed class Group
        {
            public Rect Area;
            public bool Horizontal, Root;
            public float Cursor, Extent;
            public int Offsets;      // GUIHost offsets pushed by this group (area, scroll view)
        }

        /// <summary>
        /// Every gap between elements is this fixed 4 pixels in this stub; Unity takes the spacing
        /// from the styles' margins instead.
        /// </summary>
        const float Spacing = 4f;
        static readonly List<Group> _groups = new List<Group>();
        internal static Rect LastRect;

        internal static void ResetState() { _groups.Clear(); }

        internal static int PushRoot(Rect area)
        {
            int depth = _groups.Count;
            _groups.Add(new Group { Area = area, Root = true });
            return depth;
        }

        internal static void PopTo(int depth)
        {
            while (_groups.Count > depth) PopGroup();
        }

        static Group Top
        {
            get
            {
                if (_groups.Count == 0) PushRoot(new Rect(0f, 0f, Screen.width, Screen.height));
                return _groups[_groups.Count - 1];
            }
        }

        static Group PopGroup()
        {
            Group g = _groups[_groups.Count - 1];
            _groups.RemoveAt(_groups.Count - 1);
            for (int i = 0; i < g.Offsets; i++) GUIHost.PopOffset();
            return g;
        }

        static Group EndGroup()
        {
            if (_groups.Count == 0 || _groups[_groups.Count - 1].Root) return null;
            return PopGroup();
        }

        static Rect Remaining(Group p)
        {
            return p.Horizontal
                ? new Rect(p.Area.x + p.Cursor, p.Area.y, Mathf.Max(0f, p.Area.width - p.Cursor), p.Area.height)
                : new Rect(p.Area.x, p.Area.y + p.Cursor, p.Area.width, Mathf.Max(0f, p.Area.height - p.Cursor));
        }

        /// Places the next element of the current group and advances the group.
        internal static Rect Reserve(Vector2 natural, bool stretchWidth, GUILayoutOption[] options)
        {
            // Rects are placed at once, in a single pass, as the calls arrive. Unity first
            // measures every control in a Layout event and only then hands out rects, so here an
            // element never accounts for siblings that come after it.
            Group g = Top;
            float w = !g.Horizontal && stretchWidth ? g.Area.width : natural.x;
            float h = natural.y;
            if (options != null)
                foreach (GUILayoutOption o in options)
                {
                    if (o == null) continue;
                    switch (o.type)
                    {
                        case GUILayoutOption.Type.FixedWidth: w = o.value; break;
                        case GUILayoutOption.Type.FixedHeight: h = o.value; break;
                        case GUILayoutOption.Type.MinWidth: w = Mathf.Max(w, o.value); break;
                        case GUILayoutOption.Type.MaxWidth: w = Mathf.Min(w, o.value); break;
                        case GUILayoutOption.Type.MinHeight: h = Mathf.Max(h, o.value); break;
                        case GUILayoutOption.Type.MaxHeight: h = Mathf.Min(h, o.value); break;
                        // There is no case for StretchHeight, so ExpandHeight is accepted and
                        // ignored here, unlike Unity, which lets such an element grow into the
                        // spare height.
                        case GUILayoutOption.Type.StretchWidth: if (o.value != 0f) w = Remaining(g).width; break;
                    }
                }
            Rect r;
            if (g.Horizontal) { r = new Rect(g.Area.x + g.Cursor, g.Area.y, w, h); g.Cursor += w + Spacing; g.Extent = Mathf.Max(g.Extent, h); }
            else { r = new Rect(g.Area.x, g.Area.y + g.Cursor, w, h); g.Cursor += h + Spacing; g.Extent = Mathf.Max(g.Extent, w); }
            LastRect = r;
            return r;
        }

        static Rect Reserve(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            return Reserve((style ?? GUI.skin.label).CalcSize(content), style == null || style.stretchWidth, options);
        }

        static GUIContent C(string text) { return new GUIContent(text); }

        // ---- options ----
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Type.FixedWidth, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Type.FixedHeight, height); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(GUILayoutOption.Type.MinWidth, minWidth); }
        public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(GUILayoutOption.Type.MaxWidth, maxWidth); }
        public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(GUILayoutOption.Type.MinHeight, minHeight); }
        public static GUILayoutOption MaxHeight(float maxHeight) { return new GUILayoutOption(GUILayoutOption.Type.MaxHeight, maxHeight); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.StretchWidth, expand ? 1f : 0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.StretchHeight, expand ? 1f : 0f); }

        // ---- controls ----
        public static void Label(string text, params GUILayoutOption[] options) { Label(C(text), GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(C(text), style, options); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { Label(content, GUI.skin.label, options); }
        /// <summary>
        /// GUI.Label is never called on this path, so the image is only given space and is not
        /// recorded, unlike Unity, which draws it.
        /// </summary>
        public static void Label(Texture image, params GUILayoutOption[] options) { Reserve(new GUIContent(image), GUI.skin.label, options); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(Reserve(content, style, options), content, style); }

        public static void Box(string text, params GUILayoutOption[] options) { Box(C(text), GUI.skin.box, options); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { Box(C(text), style, options); }
        public static void Box(GUIContent content, params GUILayoutOption[] options) { Box(content, GUI.skin.box, options); }
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Box(Reserve(content, style, options), content, style); }

        public static bool Button(string text, params GUILayoutOption[] options) { return Button(C(text), GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(C(text), style, options); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return Button(content, GUI.skin.button, options); }
        public static bool Button(Texture image, params GUILayoutOption[] options) { return Button(new GUIContent(image), GUI.skin.button, options); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(Reserve(content, style, options), content, style); }

        public static bool RepeatButton(string text, params GUILayoutOption[] options) { return RepeatButton(C(text), GUI.skin.button, options); }
        public static bool RepeatButton(string text, GUIStyle style, params GUILayoutOption[] options) { return RepeatButton(C(text), style, options); }
        public static bool RepeatButton(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.RepeatButton(Reserve(content, style, options), content, style); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, C(text), GUI.skin.toggle, options); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, C(text), style, options); }
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) { return Toggle(value, content, GUI.skin.toggle, options); }
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Toggle(Reserve(content, style, options), value, content, style); }

        public static string TextField(string text, params GUILayoutOption[] options) { return Field("TextField", text, -1, GUI.skin.textField, options); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return Field("TextField", text, maxLength, GUI.skin.textField, options); }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return Field("TextField", text, -1, style, options); }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) { return Field("TextField", text, maxLength, style, options); }
        public static string TextArea(string text, params GUILayoutOption[] options) { return Field("TextArea", text, -1, GUI.skin.textArea, options); }
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) { return Field("TextArea", text, maxLength, GUI.skin.textArea, options); }
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) { return Field("TextArea", text, -1, style, options); }
        static string Field(string kind, string text, int maxLength, GUIStyle style, GUILayoutOption[] options)
        {
            return GUI.Edit(kind, Reserve(C(text), style, options), text, maxLength);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.HorizontalSlider(Reserve(new Vector2(100f, 12f), true, options), value, leftValue, rightValue);
        }

        public static void Space(float pixels) { Reserve(new Vector2(pixels, pixels), false, null); }
        /// <summary>
        /// Reserves nothing in this stub; Unity inserts space here that pushes the following
        /// controls towards the far end of the group.
        /// </summary>
        public static void FlexibleSpace() { }

        // ---- groups ----
        public static void BeginHorizontal(params GUILayoutOption[] options) { Begin(true); }
        /// <summary>
        /// Every Begin overload here ignores its style, text and options; Unity applies the style's
        /// padding and background and sizes the group from the options.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { Begin(true); }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { Begin(true); }
        public static void EndHorizontal() { End(); }
        public static void BeginVertical(params GUILayoutOption[] options) { Begin(false); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { Begin(false); }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { Begin(false); }
        public static void EndVertical() { End(); }

        static void Begin(bool horizontal)
        {
            _groups.Add(new Group { Area = Remaining(Top), Horizontal = horizontal });
        }

        static void End()
        {
            Group g = EndGroup();
            if (g == null) return;
            float along = Mathf.Max(0f, g.Cursor - Spacing);
            Vector2 size = g.Horizontal ? new Vector2(Top.Horizontal ? along : g.Area.width, g.Extent) : new Vector2(g.Extent, along);
            Reserve(size, false, null);
        }

        public static void BeginArea(Rect screenRect) { BeginArea(screenRect, GUIContent.none, GUIStyle.none); }
        public static void BeginArea(Rect screenRect, string text) { BeginArea(screenRect, C(text), GUIStyle.none); }
        public static void BeginArea(Rect screenRect, GUIStyle style) { BeginArea(screenRect, GUIContent.none, style); }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { BeginArea(screenRect, C(text), style); }
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style)
        {
            GUIHost.PushOffset(screenRect.position);
            _groups.Add(new Group { Area = new Rect(0f, 0f, screenRect.width, screenRect.height), Offsets = 1 });
        }
        public static void EndArea() { EndGroup(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return BeginScrollView(scrollPosition, false, false, options); }
        /// <summary>
        /// The style and the scrollbar flags are ignored, and the position comes back unchanged;
        /// Unity draws scrollbars and returns the position as moved by user input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return BeginScrollView(scrollPosition, false, false, options); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            Group p = Top;
            Rect rest = Remaining(p);
            Rect r = Reserve(new Vector2(rest.width, rest.height), true, options);
            GUIHost.PushOffset(r.position - scrollPosition);
            _groups.Add(new Group { Area = new Rect(0f, 0f, r.width, r.height), Offsets = 1 });
            return scrollPosition;
        }
        public static void EndScrollView() { EndGroup(); }
        /// <summary>
        /// handleScrollWheel is ignored here; in Unity it decides whether the mouse wheel scrolls
        /// the view.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) { EndGroup(); }

        // ---- windows ----
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) { return GUI.Window(id, screenRect, func, C(text), GUI.skin.window); }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) { return GUI.Window(id, screenRect, func, content, GUI.skin.window); }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Window(id, screenRect, func, C(text), style); }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Window(id, screenRect, func, content, style); }
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return GUILayout.Reserve(new Vector2(width, height), false, options); }
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUILayout.Reserve((style ?? GUI.skin.label).CalcSize(content), style == null || style.stretchWidth, options);
        }
        public static Rect GetLastRect() { return GUILayout.LastRect; }
    }
}
