// Stand-in for UnityEngine's IMGUI Event (Unity is not available here); GUIHost fills Event.current each frame.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
        MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public enum FocusType { Passive = 2, Keyboard = 1 }

    public sealed partial class Event
    {
        public EventType type;
        public EventType rawType;
        public Vector2 delta;
        public int button;
        public int clickCount;
        public KeyCode keyCode;
        public char character;
        public EventModifiers modifiers;
        public string commandName = "";
        public float pressure;
        public int displayIndex;
        Vector2 _screenMouse;

        public Event() { }
        public Event(int displayIndex) { this.displayIndex = displayIndex; }
        /// <summary>
        /// A null source gives a blank event here, whereas Unity throws. Pressure and displayIndex
        /// are not copied.
        /// </summary>
        public Event(Event other)
        {
            if (other == null) return;
            type = other.type; rawType = other.rawType; delta = other.delta; button = other.button; clickCount = other.clickCount;
            keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; commandName = other.commandName;
            _screenMouse = other._screenMouse;
        }

        public static Event current { get; set; }

        /// In the current GUI space (inside a window, group or scroll view it is relative to it), as in Unity.
        public Vector2 mousePosition
        {
            get { return ReferenceEquals(this, current) ? _screenMouse - GUIHost.Offset : _screenMouse; }
            set { _screenMouse = ReferenceEquals(this, current) ? value + GUIHost.Offset : value; }
        }
        internal Vector2 screenMouse { get { return _screenMouse; } set { _screenMouse = value; } }

        bool Mod(EventModifiers m) { return (modifiers & m) != 0; }
        void SetMod(EventModifiers m, bool on) { modifiers = on ? modifiers | m : modifiers & ~m; }
        public bool shift { get => Mod(EventModifiers.Shift); set => SetMod(EventModifiers.Shift, value); }
        public bool control { get => Mod(EventModifiers.Control); set => SetMod(EventModifiers.Control, value); }
        public bool alt { get => Mod(EventModifiers.Alt); set => SetMod(EventModifiers.Alt, value); }
        public bool command { get => Mod(EventModifiers.Command); set => SetMod(EventModifiers.Command, value); }
        public bool capsLock { get => Mod(EventModifiers.CapsLock); set => SetMod(EventModifiers.CapsLock, value); }
        public bool numeric { get => Mod(EventModifiers.Numeric); set => SetMod(EventModifiers.Numeric, value); }
        public bool functionKey => Mod(EventModifiers.FunctionKey);

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove
            || type == EventType.MouseDrag || type == EventType.ContextClick || type == EventType.MouseEnterWindow || type == EventType.MouseLeaveWindow;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isScrollWheel => type == EventType.ScrollWheel;

        /// <summary>
        /// The controlID is ignored here. Unity filters the type, for example giving Ignore to a
        /// mouse event that another control holds.
        /// </summary>
        public EventType GetTypeForControl(int controlID) { return type; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }

        /// <summary>
        /// Only a bare KeyCode name is read. Unity also parses modifier prefixes such as # for
        /// Shift.
        /// </summary>
        public static Event KeyboardEvent(string key)
        {
            var e = new Event { type = EventType.KeyDown, rawType = EventType.KeyDown };
            if (Enum.TryParse(key, true, out KeyCode k)) e.keyCode = k;
            return e;
        }

        public override string ToString() { return $"Event:{type} {keyCode} {_screenMouse}"; }
    }
}
