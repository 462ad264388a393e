// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUIUtility) (Unity is not available here): draws nothing, records every control through GUIHost.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool changed;
        public static bool enabled = true;
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static int depth;
        public static string tooltip = "";
        static Matrix4x4? _matrix;
        public static Matrix4x4 matrix { get { return _matrix ?? Matrix4x4.identity; } set { _matrix = value; } }
        static GUISkin _skin;
        public static GUISkin skin { get { return _skin ?? (_skin = new GUISkin { name = "GameSkin" }); } set { _skin = value; } }

        internal static void ResetFrameState()
        {
            changed = false; enabled = true;
            color = backgroundColor = contentColor = Color.white;
        }

        static GUIContent C(string text) { return new GUIContent(text); }

        // ---- labels and boxes ----
        public static void Label(Rect position, string text) { Label(position, C(text), skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, C(text), style); }
        public static void Label(Rect position, GUIContent content) { Label(position, content, skin.label); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { GUIHost.Record("Label", content?.Caption, position); }
        public static void Label(Rect position, Texture image) { }

        public static void Box(Rect position, string text) { Box(position, C(text), skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Box(position, C(text), style); }
        public static void Box(Rect position, GUIContent content) { Box(position, content, skin.box); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { GUIHost.Record("Box", content?.Caption, position); }
        public static void Box(Rect position, Texture image) { }

        // ---- buttons and toggles ----
        public static bool Button(Rect position, string text) { return Button(position, C(text), skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, C(text), style); }
        public static bool Button(Rect position, GUIContent content) { return Button(position, content, skin.button); }
        public static bool Button(Rect position, Texture image) { return Button(position, new GUIContent(image), skin.button); }
        public static bool Button(Rect position, Texture image, GUIStyle style) { return Button(position, new GUIContent(image), style); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return GUIHost.Hit(GUIHost.Record("Button", content?.Caption, position));
        }

        public static bool RepeatButton(Rect position, string text) { return RepeatButton(position, C(text), skin.button); }
        public static bool RepeatButton(Rect position, string text, GUIStyle style) { return RepeatButton(position, C(text), style); }
        public static bool RepeatButton(Rect position, GUIContent content) { return RepeatButton(position, content, skin.button); }
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style)
        {
            return GUIHost.Hit(GUIHost.Record("RepeatButton", content?.Caption, position));
        }

        public static bool Toggle(Rect position, bool value, string text) { return Toggle(position, value, C(text), skin.toggle); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return Toggle(position, value, C(text), style); }
        public static bool Toggle(Rect position, bool value, GUIContent content) { return Toggle(position, value, content, skin.toggle); }
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            GUIControlRecord rec = GUIHost.Record("Toggle", content?.Caption, position);
            if (GUIHost.Hit(rec)) { value = !value; changed = true; }
            rec.On = value;
            return value;
        }

        // ---- text entry ----
        public static string TextField(Rect position, string text) { return Edit("TextField", position, text, -1); }
        public static string TextField(Rect position, string text, int maxLength) { return Edit("TextField", position, text, maxLength); }
        public static string TextField(Rect position, string text, GUIStyle style) { return Edit("TextField", position, text, -1); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return Edit("TextField", position, text, maxLength); }
        public static string TextArea(Rect position, string text) { return Edit("TextArea", position, text, -1); }
        public static string TextArea(Rect position, string text, int maxLength) { return Edit("TextArea", position, text, maxLength); }
        public static string TextArea(Rect position, string text, GUIStyle style) { return Edit("TextArea", position, text, -1); }
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) { return Edit("TextArea", position, text, maxLength); }
        public static string PasswordField(Rect position, string password, char maskChar) { return Edit("PasswordField", position, password, -1); }
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) { return Edit("PasswordField", position, password, maxLength); }
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) { return Edit("PasswordField", position, password, -1); }

        internal static string Edit(string kind, Rect position, string text, int maxLength)
        {
            GUIControlRecord rec = GUIHost.Record(kind, text, position);
            GUIHost.Hit(rec);
            if (!enabled || !(GUIHost.TryTyped(rec, out string typed) || GUIHost.TryKeyTyped(rec, text, out typed))) return text;
            if (maxLength >= 0 && typed.Length > maxLength) typed = typed.Substring(0, maxLength);
            if (typed != text) changed = true;
            rec.Text = typed;
            return typed;
        }

        // ---- sliders ----
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            GUIHost.Record("Slider", value.ToString(System.Globalization.CultureInfo.InvariantCulture), position);
            return value;
        }
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
        {
            GUIHost.Record("Slider", value.ToString(System.Globalization.CultureInfo.InvariantCulture), position);
            return value;
        }

        // ---- textures (drawn as nothing; the plain and alpha-blended overloads are recorded as Image) ----
        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { if (image != null) GUIHost.Record("Image", image.width + "x" + image.height, position); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTextureWithTexCoords(position, image, texCoords, true); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { if (image != null) GUIHost.Record("Image", image.width + "x" + image.height, position); }

        // ---- windows, groups, scroll views ----
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, C(text), skin.window); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return Window(id, clientRect, func, C(text), style); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { return Window(id, clientRect, func, content, skin.window); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            GUIHost.Record("Window", title?.Caption, clientRect);
            _window = id;
            _windowRect = clientRect;
            GUIHost.PushOffset(clientRect.position);
            int layoutDepth = GUILayout.PushRoot(new Rect(0f, 0f, clientRect.width, clientRect.height));
            bool wasEnabled = enabled;
            Event outside = Event.current, mine = GUIHost.WindowEvent;
            if (mine != null && (clientRect.Contains(mine.screenMouse) || DraggedWindow == id)) { GUIHost.WindowEvent = null; Event.current = mine; }
            try { func?.Invoke(id); }
            finally { GUILayout.PopTo(layoutDepth); GUIHost.PopOffset(); enabled = wasEnabled; Event.current = outside; clientRect = _windowRect; }
            return clientRect;
        }

        static int _window;
        static Rect _windowRect;
        static Vector2 _dragGrab;
        /// The window being dragged by its DragWindow area; it gets the mouse events until the button is let go.
        internal static int? DraggedWindow;

        public static void DragWindow() { DragWindow(new Rect(0f, 0f, 10000f, 10000f)); }
        /// A left press in this area (window space) grabs the window; drag events then move the rect GUI.Window returns.
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e == null) return;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition)) { DraggedWindow = _window; _dragGrab = e.mousePosition; e.Use(); }
            else if (DraggedWindow != _window) return;
            else if (e.type == EventType.MouseDrag) { _windowRect.position += e.mousePosition - _dragGrab; e.Use(); }
            else if (e.type == EventType.MouseUp) e.Use();   // GUIHost lets go of the window after every MouseUp
        }
        public static void BringWindowToFront(int windowID) { }
        public static void BringWindowToBack(int windowID) { }
        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }

        public static void BeginGroup(Rect position) { GUIHost.PushOffset(position.position); }
        public static void BeginGroup(Rect position, GUIStyle style) { BeginGroup(position); }
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) { BeginGroup(position); }
        public static void EndGroup() { GUIHost.PopOffset(); }

        public static void BeginClip(Rect position) { GUIHost.PushOffset(position.position); }
        public static void EndClip() { GUIHost.PopOffset(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return BeginScrollView(position, scrollPosition, viewRect, false, false);
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                // The wheel scrolls a view whose content is larger than the view, as in Unity (20 px a notch-third).
                float maxY = Mathf.Max(0f, viewRect.height - position.height);
                float maxX = Mathf.Max(0f, viewRect.width - position.width);
                Vector2 before = scrollPosition;
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, maxY);
                scrollPosition.x = Mathf.Clamp(scrollPosition.x + e.delta.x * 20f, 0f, maxX);
                if (scrollPosition != before) e.Use();
            }
            GUIHost.PushOffset(position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            return BeginScrollView(position, scrollPosition, viewRect, false, false);
        }
        public static void EndScrollView() { GUIHost.PopOffset(); }
        public static void EndScrollView(bool handleScrollWheel) { GUIHost.PopOffset(); }
        public static void ScrollTo(Rect position) { }

        // ---- focus ----
        public static void SetNextControlName(string name) { GUIHost.NextControlName = name; }
        public static string GetNameOfFocusedControl() { return GUIHost.FocusedName ?? ""; }
        public static void FocusControl(string name) { GUIHost.FocusedName = name ?? ""; }
    }

    public static partial class GUIUtility
    {
        public static int hotControl;
        public static int keyboardControl;
        public static string systemCopyBuffer = "";
        static int _nextId = 1;

        public static int GetControlID(FocusType focus) { return _nextId++; }
        public static int GetControlID(int hint, FocusType focus) { return _nextId++; }
        public static int GetControlID(FocusType focus, Rect position) { return _nextId++; }
        public static int GetControlID(int hint, FocusType focus, Rect position) { return _nextId++; }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return guiPoint + GUIHost.Offset; }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return screenPoint - GUIHost.Offset; }
        public static Rect GUIToScreenRect(Rect guiRect) { return GUIHost.ToScreen(guiRect); }
        public static Rect ScreenToGUIRect(Rect screenRect)
        {
            Vector2 o = GUIHost.Offset;
            return new Rect(screenRect.x - o.x, screenRect.y - o.y, screenRect.width, screenRect.height);
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        public static void ExitGUI() { }
    }
}
