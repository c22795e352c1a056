// Stand-in for the Unity Input System devices (Keyboard.current, Mouse.current and their controls).
// They read the legacy Input state, so a key or button the host presses is seen by both APIs.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputDevice
    {
        public bool added => true;
        public bool enabled => true;
        public double lastUpdateTime => Time.realtimeSinceStartup;
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        /// <summary>Toujours présent : il lit l'état du clavier de l'Input classique.</summary>
        public static Keyboard current => s_Current ??= new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) keys[k] = new KeyControl(k, ToKeyCode(k));
            anyKey = new ButtonControl("anyKey", () => Input.anyKey, () => Input.anyKeyDown, () => false);
        }

        public KeyControl this[Key key] => keys.TryGetValue(key, out var c) ? c : null;
        public ButtonControl anyKey { get; }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];

        /// <summary>Touche correspondante de l'Input classique.</summary>
        internal static KeyCode ToKeyCode(Key k)
        {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return KeyCode.Keypad0 + (k - Key.Numpad0);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            switch (k)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Space: return KeyCode.Space;
                case Key.Enter: return KeyCode.Return;
                case Key.Tab: return KeyCode.Tab;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.Quote: return KeyCode.Quote;
                case Key.Semicolon: return KeyCode.Semicolon;
                case Key.Comma: return KeyCode.Comma;
                case Key.Period: return KeyCode.Period;
                case Key.Slash: return KeyCode.Slash;
                case Key.Backslash: return KeyCode.Backslash;
                case Key.LeftBracket: return KeyCode.LeftBracket;
                case Key.RightBracket: return KeyCode.RightBracket;
                case Key.Minus: return KeyCode.Minus;
                case Key.Equals: return KeyCode.Equals;
                case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift;
                case Key.LeftAlt: return KeyCode.LeftAlt;
                case Key.RightAlt: return KeyCode.RightAlt;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.Escape: return KeyCode.Escape;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.PageDown: return KeyCode.PageDown;
                case Key.PageUp: return KeyCode.PageUp;
                case Key.Home: return KeyCode.Home;
                case Key.End: return KeyCode.End;
                case Key.Insert: return KeyCode.Insert;
                case Key.Delete: return KeyCode.Delete;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.NumpadDivide: return KeyCode.KeypadDivide;
                case Key.NumpadMultiply: return KeyCode.KeypadMultiply;
                case Key.NumpadPlus: return KeyCode.KeypadPlus;
                case Key.NumpadMinus: return KeyCode.KeypadMinus;
                case Key.NumpadPeriod: return KeyCode.KeypadPeriod;
                default: return KeyCode.None;
            }
        }
    }

    public class Mouse : InputDevice
    {
        static Mouse s_Current;
        /// <summary>Toujours présent : il lit la souris de l'Input classique.</summary>
        public static Mouse current => s_Current ??= new Mouse();

        Vector2 lastPos;
        int lastFrame = -1;
        Vector2 frameDelta;

        public Mouse()
        {
            leftButton = MouseButton("leftButton", 0);
            rightButton = MouseButton("rightButton", 1);
            middleButton = MouseButton("middleButton", 2);
            position = new Vector2Control("position", () => (Vector2)Input.mousePosition);
            delta = new Vector2Control("delta", Delta);
            // L'Input System compte 120 par cran de molette, l'Input classique 1.
            scroll = new Vector2Control("scroll", () => Input.mouseScrollDelta * 120f);
        }

        static ButtonControl MouseButton(string name, int b)
            => new ButtonControl(name, () => Input.GetMouseButton(b), () => Input.GetMouseButtonDown(b), () => Input.GetMouseButtonUp(b));

        // Déplacement depuis l'image précédente, calculé une fois par image.
        Vector2 Delta()
        {
            int f = Time.frameCount;
            if (f != lastFrame)
            {
                Vector2 p = Input.mousePosition;
                frameDelta = lastFrame < 0 ? Vector2.zero : p - lastPos;
                lastPos = p;
                lastFrame = f;
            }
            return frameDelta;
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        protected InputControl(string name) { this.name = name; }
        public string name { get; }
        public override string ToString() => name;
    }

    public class ButtonControl : InputControl
    {
        readonly Func<bool> held, down, up;
        internal ButtonControl(string name, Func<bool> held, Func<bool> down, Func<bool> up) : base(name) { this.held = held; this.down = down; this.up = up; }
        public bool isPressed => held();
        public bool wasPressedThisFrame => down();
        public bool wasReleasedThisFrame => up();
        public float ReadValue() => held() ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, KeyCode code)
            : base(key.ToString(), () => code != KeyCode.None && Input.GetKey(code), () => code != KeyCode.None && Input.GetKeyDown(code), () => code != KeyCode.None && Input.GetKeyUp(code))
        { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl
    {
        readonly Func<Vector2> read;
        internal Vector2Control(string name, Func<Vector2> read) : base(name) { this.read = read; }
        public Vector2 ReadValue() => read();
    }
}
