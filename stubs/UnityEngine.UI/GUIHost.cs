// Host side of the IMGUI/Input stand-ins (no Unity counterpart): records what OnGUI draws and delivers queued clicks, keys and typing.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;

namespace UnityEngine
{
    /// One IMGUI control drawn in a frame; Rect is in screen (GUI) coordinates, top-left origin.
    public sealed partial class GUIControlRecord
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public string Name;
        public bool On;
        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            string s = string.Format(c, "{0} \"{1}\" ({2:0.#},{3:0.#},{4:0.#},{5:0.#})", Kind, Text, Rect.x, Rect.y, Rect.width, Rect.height);
            if (Kind == "Toggle") s += On ? " [x]" : " [ ]";
            if (!string.IsNullOrEmpty(Name)) s += " name=" + Name;
            return s;
        }
    }

    public static partial class GUIHost
    {
        /// Every IMGUI control drawn in the last completed frame, in draw order.
        public static List<GUIControlRecord> LastFrame = new List<GUIControlRecord>();
        /// Where the mouse rests, in GUI coordinates (top-left origin); a queued click moves it.
        public static Vector2 MousePosition = new Vector2(-1f, -1f);
        /// Keys the host holds down (Input.GetKey is true for them every frame).
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

        internal sealed class Pending
        {
            public EventType Type;
            public Vector2 Pos;
            public int Button;
            public Vector2 Delta;
            public KeyCode Key;
            public EventModifiers Mods;
            public string Text;       // the first clickable control with this text ...
            public bool ByPoint;      // ... or the first clickable control under Pos
        }

        static readonly List<Pending> _queue = new List<Pending>();
        static List<GUIControlRecord> _drawing = new List<GUIControlRecord>();
        static readonly Stack<Vector2> _offsets = new Stack<Vector2>();
        static readonly HashSet<int> _buttonsHeld = new HashSet<int>();
        static bool _controlTook, _pressOutside;
        static KeyCode _keyUp;
        static string _typeKey, _typeText, _typeKeyNext, _typeTextNext;
        internal static string NextControlName;
        internal static string FocusedName = "";

        /// The input event of the current frame (queue head) or null; live from the frame's Update to its EndFrame.
        internal static Pending Now => _queue.Count > 0 ? _queue[0] : null;

        // ---- host API ----

        public static void BeginFrame()
        {
            _drawing = new List<GUIControlRecord>();
            _offsets.Clear();
            GUILayout.ResetState();
            GUI.ResetFrameState();
            _controlTook = false;
            NextControlName = null;
            _typeKey = _typeKeyNext; _typeText = _typeTextNext;
            _typeKeyNext = null; _typeTextNext = null;

            Pending p = Now;
            var e = new Event { type = EventType.Repaint, rawType = EventType.Repaint, modifiers = HeldModifiers() };
            e.screenMouse = MousePosition;
            if (p != null)
            {
                e.type = e.rawType = p.Type;
                e.modifiers |= p.Mods;
                e.button = p.Button;
                e.delta = p.Delta;
                if (IsMouse(p.Type)) { e.screenMouse = p.Pos; e.clickCount = p.Type == EventType.MouseDown ? 1 : 0; }
                if (p.Type == EventType.KeyDown) { e.keyCode = p.Key; e.character = CharFor(p.Key, p.Mods); }
            }
            Event.current = e;
            // As in Unity, a click over a window goes to that window first: the rest of the GUI sees it as ignored.
            // A press that began outside every window keeps its drag and release for the GUI that took it.
            WindowEvent = null;
            if (p != null && IsMouse(p.Type) && !(_pressOutside && (p.Type == EventType.MouseDrag || p.Type == EventType.MouseUp)) && (GUI.DraggedWindow != null || LastFrame.Exists(r => r.Kind == "Window" && r.Rect.Contains(p.Pos))))
            {
                WindowEvent = e;
                Event.current = new Event(e) { type = EventType.Ignore, rawType = EventType.Ignore };
            }
            if (p != null && p.Type == EventType.MouseDown) _pressOutside = WindowEvent == null;
        }

        internal static Event WindowEvent;

        public static void EndFrame()
        {
            LastFrame = _drawing;
            Event.current = null;
            _offsets.Clear();
            _typeKey = null; _typeText = null;
            _keyUp = KeyCode.None;
            if (_queue.Count == 0) return;
            Pending p = _queue[0];
            _queue.RemoveAt(0);
            if (IsMouse(p.Type)) MousePosition = p.Pos;
            if (p.Type == EventType.MouseDown) _buttonsHeld.Add(p.Button);
            if (p.Type == EventType.MouseUp) { _buttonsHeld.Remove(p.Button); GUI.DraggedWindow = null; _pressOutside = false; }
            if (p.Type == EventType.KeyDown) _keyUp = p.Key;
        }

        /// Clicks the control drawn last frame with this text (button, toggle, text field; else whatever
        /// clickable control lies under that label): MouseDown next frame, MouseUp the frame after.
        public static bool QueueClick(string text)
        {
            GUIControlRecord target = null;
            foreach (GUIControlRecord r in LastFrame) if (Clickable(r.Kind) && r.Text == text) { target = r; break; }
            if (target == null) foreach (GUIControlRecord r in LastFrame) if (r.Text == text) { target = r; break; }
            if (target == null) return false;
            bool byText = Clickable(target.Kind);
            Vector2 c = target.Rect.center;
            _queue.Add(new Pending { Type = EventType.MouseDown, Pos = c, Text = byText ? text : null, ByPoint = !byText });
            _queue.Add(new Pending { Type = EventType.MouseUp, Pos = c, Text = byText ? text : null, ByPoint = !byText });
            return true;
        }

        /// Presses a key for the next frame: Input.GetKeyDown/GetKey and a KeyDown Event (with these modifiers).
        public static void PressKey(KeyCode key, EventModifiers mods = EventModifiers.None)
        {
            _queue.Add(new Pending { Type = EventType.KeyDown, Key = key, Mods = mods });
        }

        /// Queues a raw mouse event (MouseDown/MouseDrag/MouseUp/MouseMove/ScrollWheel) at a GUI position for one frame,
        /// with these modifiers held. A MouseDown hits the first clickable control under it. For ScrollWheel, delta.y > 0
        /// scrolls down (3 a notch, as in Unity).
        public static void QueueMouse(EventType type, Vector2 guiPosition, int button = 0, Vector2 delta = default, EventModifiers mods = EventModifiers.None)
        {
            _queue.Add(new Pending { Type = type, Pos = guiPosition, Button = button, Delta = delta, Mods = mods, ByPoint = true });
        }

        /// Next frame, the TextField/TextArea named so (GUI.SetNextControlName) or now showing this text returns newText.
        public static bool QueueType(string controlNameOrCurrentText, string newText)
        {
            _typeKeyNext = controlNameOrCurrentText;
            _typeTextNext = newText ?? "";
            foreach (GUIControlRecord r in LastFrame)
                if (IsTextKind(r.Kind) && (r.Name == controlNameOrCurrentText || r.Text == controlNameOrCurrentText)) return true;
            return false;
        }

        /// The last frame's controls, one a line: Kind "Text" (x,y,w,h).
        public static string Describe()
        {
            var sb = new StringBuilder();
            foreach (GUIControlRecord r in LastFrame) sb.AppendLine(r.ToString());
            return sb.ToString();
        }

        /// The links of a shown TextMeshPro text, one a line per text line they cover: Link "text" (x,y,w,h) name=link id,
        /// in GUI coordinates, where TMP_TextUtilities.FindIntersectingLink finds them; parts outside the text's rect are hidden.
        public static string DescribeLinks(TMP_Text text)
        {
            if (text == null || !text.gameObject.activeInHierarchy) return "";
            var sb = new StringBuilder();
            TMP_TextInfo info = text.textInfo;
            RectTransform rt = text.rectTransform;
            for (int l = 0; l < info.linkCount; l++)
            {
                TMP_LinkInfo link = info.linkInfo[l];
                var lines = new SortedDictionary<int, Rect>();
                for (int i = link.linkTextfirstCharacterIndex; i < link.linkTextfirstCharacterIndex + link.linkTextLength && i < info.characterCount; i++)
                {
                    TMP_CharacterInfo c = info.characterInfo[i];
                    Rect box = Rect.MinMaxRect(c.bottomLeft.x, c.bottomLeft.y, c.topRight.x, c.topRight.y);
                    if (lines.TryGetValue(c.lineNumber, out Rect r)) box = Rect.MinMaxRect(r.xMin, r.yMin, box.xMax, r.yMax);
                    lines[c.lineNumber] = box;
                }
                foreach (Rect local in lines.Values)
                {
                    if (!rt.rect.Contains(local.center)) continue;
                    Vector3 a = rt.TransformPoint(new Vector3(local.xMin, local.yMax, 0f)), b = rt.TransformPoint(new Vector3(local.xMax, local.yMin, 0f));
                    var rec = new GUIControlRecord { Kind = "Link", Text = link.GetLinkText(), Name = link.GetLinkID(), Rect = Rect.MinMaxRect(a.x, Screen.height - a.y, b.x, Screen.height - b.y) };
                    sb.AppendLine(rec.ToString());
                }
            }
            return sb.ToString();
        }

        // ---- used by GUI / GUILayout / Input ----

        internal static Vector2 Offset => _offsets.Count > 0 ? _offsets.Peek() : Vector2.zero;
        internal static void PushOffset(Vector2 localOrigin) { _offsets.Push(Offset + localOrigin); }
        internal static void PopOffset() { if (_offsets.Count > 0) _offsets.Pop(); }
        internal static Rect ToScreen(Rect r) { Vector2 o = Offset; return new Rect(r.x + o.x, r.y + o.y, r.width, r.height); }

        internal static GUIControlRecord Record(string kind, string text, Rect localRect)
        {
            var rec = new GUIControlRecord { Kind = kind, Text = text ?? "", Rect = ToScreen(localRect), Name = NextControlName };
            NextControlName = null;
            // A label drawn twice a pixel or two apart is one shadowed label: keep the last (top) one.
            GUIControlRecord prev = _drawing.Count > 0 ? _drawing[_drawing.Count - 1] : null;
            if (kind == "Label" && prev != null && prev.Kind == kind && prev.Text == rec.Text
                && Mathf.Abs(prev.Rect.x - rec.Rect.x) <= 2f && Mathf.Abs(prev.Rect.y - rec.Rect.y) <= 2f)
                _drawing[_drawing.Count - 1] = rec;
            else
                _drawing.Add(rec);
            return rec;
        }

        /// For a clickable control just recorded: true when the queued MouseDown lands on it (the Event is then used).
        internal static bool Hit(GUIControlRecord rec)
        {
            Pending p = Now;
            Event e = Event.current;
            if (p == null || e == null || (p.Type != EventType.MouseDown && p.Type != EventType.MouseUp)) return false;
            bool match;
            if (p.Text != null) match = rec.Text == p.Text;
            else match = p.ByPoint && rec.Rect.Contains(p.Pos);
            if (!match || _controlTook || !GUI.enabled || e.type != p.Type) return false;
            _controlTook = true;
            e.Use();
            if (p.Type == EventType.MouseDown && IsTextKind(rec.Kind)) FocusedName = rec.Name ?? "";
            return p.Type == EventType.MouseDown;
        }

        internal static bool TryTyped(GUIControlRecord rec, out string text)
        {
            text = null;
            if (_typeKey == null || !(rec.Name == _typeKey || rec.Text == _typeKey)) return false;
            text = _typeText;
            if (rec.Name != null) FocusedName = rec.Name;
            _typeKey = null;
            return true;
        }

        /// A key pressed while this named field has focus types into it (Backspace deletes the last character).
        internal static bool TryKeyTyped(GUIControlRecord rec, string text, out string typed)
        {
            typed = text;
            Event e = Event.current;
            if (rec.Name == null || rec.Name != FocusedName || e == null || e.type != EventType.KeyDown) return false;
            text = text ?? "";
            if (e.keyCode == KeyCode.Backspace) typed = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
            else if (e.character >= ' ' || (e.character == '\n' && rec.Kind == "TextArea")) typed = text + e.character;
            else return false;
            e.Use();
            return true;
        }

        internal static bool KeyHeld(KeyCode key)
        {
            if (HeldKeys.Contains(key)) return true;
            Pending p = Now;
            if (p == null) return false;
            if (p.Type == EventType.KeyDown && p.Key == key) return true;
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return MouseHeld(key - KeyCode.Mouse0);
            EventModifiers m = p.Mods;
            switch (key)
            {
                case KeyCode.LeftShift: return (m & EventModifiers.Shift) != 0;
                case KeyCode.LeftControl: return (m & EventModifiers.Control) != 0;
                case KeyCode.LeftAlt: return (m & EventModifiers.Alt) != 0;
                case KeyCode.LeftCommand: return (m & EventModifiers.Command) != 0;
            }
            return false;
        }

        internal static bool KeyDownNow(KeyCode key)
        {
            Pending p = Now;
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return MouseDownNow(key - KeyCode.Mouse0);
            return p != null && p.Type == EventType.KeyDown && p.Key == key;
        }

        internal static bool KeyUpNow(KeyCode key)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return MouseUpNow(key - KeyCode.Mouse0);
            return key != KeyCode.None && _keyUp == key;
        }

        internal static bool AnyKeyDown => Now != null && (Now.Type == EventType.KeyDown || Now.Type == EventType.MouseDown);
        internal static bool AnyKey => HeldKeys.Count > 0 || _buttonsHeld.Count > 0 || AnyKeyDown;

        internal static bool MouseHeld(int button)
        {
            Pending p = Now;
            if (p != null && p.Button == button && p.Type == EventType.MouseUp) return false;
            return _buttonsHeld.Contains(button) || MouseDownNow(button);
        }
        internal static bool MouseDownNow(int button) { Pending p = Now; return p != null && p.Type == EventType.MouseDown && p.Button == button; }
        internal static bool MouseUpNow(int button) { Pending p = Now; return p != null && p.Type == EventType.MouseUp && p.Button == button; }

        internal static Vector2 MouseNow { get { Pending p = Now; return p != null && IsMouse(p.Type) ? p.Pos : MousePosition; } }
        internal static Vector2 ScrollNow { get { Pending p = Now; return p != null && p.Type == EventType.ScrollWheel ? new Vector2(p.Delta.x, -p.Delta.y / 3f) : Vector2.zero; } }
        internal static string InputStringNow
        {
            get { Pending p = Now; char c = p != null && p.Type == EventType.KeyDown ? CharFor(p.Key, p.Mods) : '\0'; return c == '\0' ? "" : c.ToString(); }
        }

        static EventModifiers HeldModifiers()
        {
            EventModifiers m = EventModifiers.None;
            if (HeldKeys.Contains(KeyCode.LeftShift) || HeldKeys.Contains(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (HeldKeys.Contains(KeyCode.LeftControl) || HeldKeys.Contains(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (HeldKeys.Contains(KeyCode.LeftAlt) || HeldKeys.Contains(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            if (HeldKeys.Contains(KeyCode.LeftCommand) || HeldKeys.Contains(KeyCode.RightCommand)) m |= EventModifiers.Command;
            return m;
        }

        static bool IsMouse(EventType t) => t == EventType.MouseDown || t == EventType.MouseUp || t == EventType.MouseDrag
            || t == EventType.MouseMove || t == EventType.ScrollWheel || t == EventType.ContextClick;
        static bool Clickable(string kind) => kind == "Button" || kind == "RepeatButton" || kind == "Toggle" || IsTextKind(kind);
        static bool IsTextKind(string kind) => kind == "TextField" || kind == "TextArea" || kind == "PasswordField";

        static char CharFor(KeyCode key, EventModifiers mods)
        {
            int k = (int)key;
            bool shift = (mods & EventModifiers.Shift) != 0;
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) return '\n';
            if (key == KeyCode.Backspace) return '\b';
            if (key == KeyCode.Tab) return '\t';
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return (char)('0' + (key - KeyCode.Keypad0));
            if (key >= KeyCode.A && key <= KeyCode.Z) return shift ? char.ToUpperInvariant((char)k) : (char)k;
            if (k >= 32 && k < 127) return (char)k;
            return '\0';
        }
    }
}
