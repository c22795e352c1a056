// Stand-in for Unity's IMGUI UnityEngine.Event and EventType (events fed to OnGUI by EngineLoop).
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21,
        TouchDown = 30, TouchUp = 31, TouchMove = 32, TouchEnter = 33, TouchLeave = 34, TouchStationary = 35
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        public Event() { }
        public Event(int displayIndex) { this.displayIndex = displayIndex; }
        public Event(Event other)
        {
            if (other == null) return;
            type = other.type; rawType = other.rawType; mousePosition = other.mousePosition; delta = other.delta; button = other.button;
            keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; clickCount = other.clickCount;
            commandName = other.commandName; displayIndex = other.displayIndex; pressure = other.pressure;
        }

        EventType m_Type;
        public EventType type { get => m_Type; set { if (m_Type != EventType.Used || value == EventType.Used) { } m_Type = value; if (value != EventType.Used) rawType = value; } }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
        public string commandName { get; set; } = "";
        public int displayIndex { get; set; }
        public float pressure { get; set; }

        public bool shift { get => (modifiers & EventModifiers.Shift) != 0; set => Flag(EventModifiers.Shift, value); }
        public bool control { get => (modifiers & EventModifiers.Control) != 0; set => Flag(EventModifiers.Control, value); }
        public bool alt { get => (modifiers & EventModifiers.Alt) != 0; set => Flag(EventModifiers.Alt, value); }
        public bool command { get => (modifiers & EventModifiers.Command) != 0; set => Flag(EventModifiers.Command, value); }
        public bool capsLock { get => (modifiers & EventModifiers.CapsLock) != 0; set => Flag(EventModifiers.CapsLock, value); }
        public bool numeric { get => (modifiers & EventModifiers.Numeric) != 0; set => Flag(EventModifiers.Numeric, value); }
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;
        void Flag(EventModifiers f, bool on) { modifiers = on ? modifiers | f : modifiers & ~f; }

        public bool isMouse => m_Type == EventType.MouseDown || m_Type == EventType.MouseUp || m_Type == EventType.MouseMove
            || m_Type == EventType.MouseDrag || m_Type == EventType.ContextClick || m_Type == EventType.MouseEnterWindow || m_Type == EventType.MouseLeaveWindow;
        public bool isKey => m_Type == EventType.KeyDown || m_Type == EventType.KeyUp;
        public bool isScrollWheel => m_Type == EventType.ScrollWheel;

        public void Use() { if (m_Type != EventType.Repaint && m_Type != EventType.Layout) m_Type = EventType.Used; }
        public EventType GetTypeForControl(int controlID) => m_Type;

        /// <summary>Événement en cours pendant OnGUI (fixé par EngineLoop ; modifiable par l'hôte et les tests).</summary>
        public static Event current { get; set; }

        public static Event KeyboardEvent(string key)
        {
            var e = new Event { type = EventType.KeyDown };
            if (string.IsNullOrEmpty(key)) return e;
            string k = key;
            while (k.Length > 1 && "^%#&".IndexOf(k[0]) >= 0)
            {
                if (k[0] == '#') e.shift = true; else if (k[0] == '^') e.control = true; else if (k[0] == '&') e.alt = true; else e.command = true;
                k = k.Substring(1);
            }
            if (Enum.TryParse(k, true, out KeyCode code)) e.keyCode = code;
            else if (k.Length == 1) { e.character = k[0]; if (char.IsLetter(k[0])) e.keyCode = KeyCode.A + (char.ToLower(k[0]) - 'a'); }
            return e;
        }
        public override string ToString() => "Event:" + m_Type;
    }
}
