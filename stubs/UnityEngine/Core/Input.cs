// Stand-in for Unity's legacy UnityEngine.Input, driven by the host (Press/Release/...) and latched once per frame by EngineLoop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly object gate = new object();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>(), pendingUp = new HashSet<KeyCode>();
        static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<KeyCode> tapsToLatch = new List<KeyCode>(), tapsToRelease = new List<KeyCode>();
        static readonly Dictionary<string, float> axisOverride = new Dictionary<string, float>();
        static readonly List<Event> pendingEvents = new List<Event>();
        static List<Event> frameEvents = new List<Event>();
        static Vector3 s_MousePosition, s_PendingMouse, s_LastMouse, s_MouseDelta;
        static Vector2 s_Scroll, s_PendingScroll;
        static string s_InputString = "", s_PendingString = "";

        // ================= API hôte (stand-in) =================

        /// <summary>Enfonce une touche (ou un bouton souris KeyCode.Mouse0..6) : GetKeyDown vrai pendant l'image suivante, GetKey tant qu'elle n'est pas relâchée.</summary>
        public static void Press(KeyCode key)
        {
            lock (gate)
            {
                if (held.Add(key)) { pendingDown.Add(key); pendingUp.Remove(key); QueueEvent(key, true); }
            }
        }
        /// <summary>Relâche une touche : GetKeyUp vrai pendant l'image suivante.</summary>
        public static void Release(KeyCode key)
        {
            lock (gate)
            {
                if (held.Remove(key)) { pendingUp.Add(key); QueueEvent(key, false); }
            }
        }
        /// <summary>Appui bref : enfoncée à l'image suivante, relâchée à celle d'après.</summary>
        public static void Tap(KeyCode key) { Press(key); lock (gate) tapsToLatch.Add(key); }
        public static void PressMouse(int button) => Press(KeyCode.Mouse0 + button);
        public static void ReleaseMouse(int button) => Release(KeyCode.Mouse0 + button);
        public static void Click(int button = 0) => Tap(KeyCode.Mouse0 + button);
        /// <summary>Position de la souris en pixels écran (origine en bas à gauche, comme Input.mousePosition).</summary>
        public static void SetMousePosition(Vector3 position)
        {
            lock (gate)
            {
                s_PendingMouse = position;
                // Only a held left button turns a move into MouseDrag, and the button field is
                // always 0. In Unity, holding the right or middle button also gives MouseDrag,
                // with that button reported.
                var ev = MouseEvent(held.Contains(KeyCode.Mouse0) ? EventType.MouseDrag : EventType.MouseMove, 0, position);
                pendingEvents.Add(ev);
            }
        }
        /// <summary>Molette : mouseScrollDelta vaut cette valeur pendant l'image suivante.</summary>
        public static void Scroll(Vector2 delta)
        {
            lock (gate)
            {
                s_PendingScroll += delta;
                var ev = MouseEvent(EventType.ScrollWheel, 0, s_PendingMouse);
                ev.delta = new Vector2(delta.x, -delta.y * 3f);
                pendingEvents.Add(ev);
            }
        }
        /// <summary>Force la valeur d'un axe (GetAxis/GetAxisRaw) jusqu'à ClearAxis.</summary>
        public static void SetAxis(string axisName, float value) { lock (gate) axisOverride[axisName] = value; }
        public static void ClearAxis(string axisName) { lock (gate) axisOverride.Remove(axisName); }
        /// <summary>Texte tapé : inputString pendant l'image suivante, et des événements KeyDown avec character pour OnGUI.</summary>
        public static void TypeText(string text)
        {
            lock (gate)
            {
                s_PendingString += text;
                foreach (char ch in text) pendingEvents.Add(new Event { type = EventType.KeyDown, character = ch, keyCode = KeyCode.None, modifiers = Modifiers() });
            }
        }
        /// <summary>Relâche tout et remet la souris à l'origine.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                held.Clear(); pendingDown.Clear(); pendingUp.Clear(); down.Clear(); up.Clear();
                tapsToLatch.Clear(); tapsToRelease.Clear(); axisOverride.Clear(); pendingEvents.Clear(); frameEvents.Clear();
                s_MousePosition = s_PendingMouse = s_LastMouse = s_MouseDelta = Vector3.zero;
                s_Scroll = s_PendingScroll = Vector2.zero;
                s_InputString = s_PendingString = "";
            }
        }

        // ================= Cadence (EngineLoop) =================

        internal static void BeginFrame()
        {
            lock (gate)
            {
                // Les appuis brefs latchés à l'image précédente se relâchent maintenant.
                foreach (var k in tapsToRelease) if (held.Remove(k)) { pendingUp.Add(k); QueueEvent(k, false); }
                tapsToRelease.Clear();
            }
        }
        internal static void LatchFrame()
        {
            lock (gate)
            {
                down = new HashSet<KeyCode>(pendingDown); pendingDown.Clear();
                up = new HashSet<KeyCode>(pendingUp); pendingUp.Clear();
                tapsToRelease.AddRange(tapsToLatch); tapsToLatch.Clear();
                s_LastMouse = s_MousePosition;
                s_MousePosition = s_PendingMouse;
                s_MouseDelta = s_MousePosition - s_LastMouse;
                s_Scroll = s_PendingScroll; s_PendingScroll = Vector2.zero;
                s_InputString = s_PendingString; s_PendingString = "";
                frameEvents = new List<Event>(pendingEvents); pendingEvents.Clear();
            }
        }
        internal static List<Event> ConsumeGuiEvents()
        {
            lock (gate) { var l = frameEvents; frameEvents = new List<Event>(); return l; }
        }

        static EventModifiers Modifiers()
        {
            EventModifiers m = EventModifiers.None;
            if (held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (held.Contains(KeyCode.LeftAlt) || held.Contains(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            if (held.Contains(KeyCode.LeftCommand) || held.Contains(KeyCode.RightCommand)) m |= EventModifiers.Command;
            return m;
        }
        /// <summary>
        /// clickCount is always 1 on MouseDown, so a double click is never reported, unlike Unity,
        /// which counts rapid repeated clicks.
        /// </summary>
        static Event MouseEvent(EventType type, int button, Vector3 screenPos) => new Event
        {
            type = type, button = button, mousePosition = new Vector2(screenPos.x, Screen.height - screenPos.y),
            modifiers = Modifiers(), clickCount = type == EventType.MouseDown ? 1 : 0
        };
        static void QueueEvent(KeyCode key, bool press)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
                pendingEvents.Add(MouseEvent(press ? EventType.MouseDown : EventType.MouseUp, key - KeyCode.Mouse0, s_PendingMouse));
            else
                pendingEvents.Add(new Event { type = press ? EventType.KeyDown : EventType.KeyUp, keyCode = key, character = press ? CharOf(key) : '\0', modifiers = Modifiers() });
        }
        /// <summary>
        /// Only letters, digits, space and the two enter keys yield a character, and Shift changes
        /// only letters, so Shift+1 still gives '1'. A real Unity key event carries the keyboard
        /// layout's character for punctuation and shifted digits too.
        /// </summary>
        static char CharOf(KeyCode k)
        {
            bool shift = held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift);
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)((shift ? 'A' : 'a') + (k - KeyCode.A));
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k == KeyCode.Space) return ' ';
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            return '\0';
        }

        // ================= API Unity =================

        public static bool GetKey(KeyCode key) { lock (gate) return held.Contains(key) || down.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { lock (gate) return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (gate) return up.Contains(key); }
        public static bool GetKey(string name) => GetKey(KeyFromName(name));
        public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
        public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey { get { lock (gate) return held.Count > 0 || down.Count > 0; } }
        public static bool anyKeyDown { get { lock (gate) return down.Count > 0; } }
        public static Vector3 mousePosition { get { lock (gate) return s_MousePosition; } }
        public static Vector2 mouseScrollDelta { get { lock (gate) return s_Scroll; } }
        public static string inputString { get { lock (gate) return s_InputString; } }
        /// <summary>
        /// Fixed at true here, whereas Unity reports whether a mouse is actually present.
        /// </summary>
        public static bool mousePresent => true;
        public static bool touchSupported => false;
        public static int touchCount => 0;
        /// <summary>
        /// Always empty here, and the IME mode below is only stored, unlike Unity, where both
        /// follow the system input method.
        /// </summary>
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }

        static readonly Dictionary<string, KeyCode> names = BuildNames();
        static Dictionary<string, KeyCode> BuildNames()
        {
            var d = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) d[k.ToString()] = k;
            for (int i = 0; i < 10; i++) { d[i.ToString()] = KeyCode.Alpha0 + i; d["[" + i + "]"] = KeyCode.Keypad0 + i; }
            for (int i = 0; i < 7; i++) d["mouse " + i] = KeyCode.Mouse0 + i;
            d["left shift"] = KeyCode.LeftShift; d["right shift"] = KeyCode.RightShift;
            d["left ctrl"] = KeyCode.LeftControl; d["right ctrl"] = KeyCode.RightControl;
            d["left alt"] = KeyCode.LeftAlt; d["right alt"] = KeyCode.RightAlt;
            d["left cmd"] = KeyCode.LeftCommand; d["right cmd"] = KeyCode.RightCommand;
            d["up"] = KeyCode.UpArrow; d["down"] = KeyCode.DownArrow; d["left"] = KeyCode.LeftArrow; d["right"] = KeyCode.RightArrow;
            d["enter"] = KeyCode.KeypadEnter; d["return"] = KeyCode.Return; d["page up"] = KeyCode.PageUp; d["page down"] = KeyCode.PageDown;
            d["caps lock"] = KeyCode.CapsLock; d["numlock"] = KeyCode.Numlock; d["scroll lock"] = KeyCode.ScrollLock;
            d["-"] = KeyCode.Minus; d["="] = KeyCode.Equals; d["["] = KeyCode.LeftBracket; d["]"] = KeyCode.RightBracket;
            d["\\"] = KeyCode.Backslash; d[";"] = KeyCode.Semicolon; d["'"] = KeyCode.Quote; d[","] = KeyCode.Comma;
            d["."] = KeyCode.Period; d["/"] = KeyCode.Slash; d["`"] = KeyCode.BackQuote;
            return d;
        }
        static KeyCode KeyFromName(string name)
        {
            if (name != null && names.TryGetValue(name, out var k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        static float Keys(KeyCode pos1, KeyCode pos2, KeyCode neg1, KeyCode neg2)
            => (GetKey(pos1) || GetKey(pos2) ? 1f : 0f) - (GetKey(neg1) || GetKey(neg2) ? 1f : 0f);
        public static float GetAxisRaw(string axisName)
        {
            lock (gate) if (axisOverride.TryGetValue(axisName, out float v)) return v;
            switch (axisName)
            {
                case "Horizontal": return Keys(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Keys(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": lock (gate) return s_MouseDelta.x * 0.1f;
                case "Mouse Y": lock (gate) return s_MouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": lock (gate) return s_Scroll.y * 0.1f;
                case "Fire1": case "Fire2": case "Fire3": case "Jump": case "Submit": case "Cancel": return GetButton(axisName) ? 1f : 0f;
            }
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
        /// <summary>
        /// Returns the raw value with no smoothing, so keyboard axes jump straight between -1, 0
        /// and 1. Unity's GetAxis eases toward those values using each axis's sensitivity and
        /// gravity.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        static bool Button(string name, Func<KeyCode, bool> f)
        {
            switch (name)
            {
                case "Fire1": return f(KeyCode.Mouse0) || f(KeyCode.LeftControl);
                case "Fire2": return f(KeyCode.Mouse1) || f(KeyCode.LeftAlt);
                case "Fire3": return f(KeyCode.Mouse2) || f(KeyCode.LeftShift);
                case "Jump": return f(KeyCode.Space);
                case "Submit": return f(KeyCode.Return) || f(KeyCode.KeypadEnter) || f(KeyCode.Space);
                case "Cancel": return f(KeyCode.Escape);
                case "Horizontal": return f(KeyCode.A) || f(KeyCode.D) || f(KeyCode.LeftArrow) || f(KeyCode.RightArrow);
                case "Vertical": return f(KeyCode.W) || f(KeyCode.S) || f(KeyCode.UpArrow) || f(KeyCode.DownArrow);
            }
            throw new ArgumentException("Input Button " + name + " is not setup.");
        }
        public static bool GetButton(string buttonName) => Button(buttonName, GetKey);
        public static bool GetButtonDown(string buttonName) => Button(buttonName, GetKeyDown);
        public static bool GetButtonUp(string buttonName) => Button(buttonName, GetKeyUp);
        /// <summary>
        /// Clears only this frame's down and up sets, so held keys still read as pressed and axis
        /// overrides stay set. Unity returns all axes and buttons to zero for one frame.
        /// </summary>
        public static void ResetInputAxes() { lock (gate) { down.Clear(); up.Clear(); } }
    }

    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }
}
