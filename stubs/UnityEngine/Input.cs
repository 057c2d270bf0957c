// Part of the headless stand-in for Unity's engine (not Unity): Input System devices and the host's input feed.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool down, pressed, released;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressed;
        public bool wasReleasedThisFrame => released;
        public float ReadValue() => down ? 1f : 0f;
        internal void Clear() => pressed = released = false;
        internal void Set(bool value) { if (value && !down) pressed = true; if (!value && down) released = true; down = value; }
    }
    public class KeyControl : ButtonControl { public Key keyCode { get; internal set; } }
    public class Vector2Control { internal Vector2 value; public Vector2 ReadValue() => value; }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This enum has no OEM1 to OEM5 or IMESelected members and no alias names such as LeftWindows,
    /// unlike the Input System's Key enum, which has them.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals, A,
        B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7,
        Digit8, Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen,
        ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1,
        Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// Keyboard.current is one keyboard built when the class loads, so it is never null here,
        /// unlike the Input System, where it is null until a keyboard device has been added.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        internal readonly KeyControl[] keys = new KeyControl[(int)Key.F12 + 1];
        public Keyboard() { for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl { keyCode = (Key)i }; }
        /// <summary>
        /// Key.None indexes slot 0 and returns a usable control in this stub, unlike the Input
        /// System's keyboard indexer, which throws ArgumentOutOfRangeException for Key.None.
        /// </summary>
        public KeyControl this[Key key] => keys[(int)key];
        /// <summary>
        /// anyKey gets only its held and pressed flags from the feed's frame step, so its
        /// wasReleasedThisFrame stays false here, unlike the Input System, where it turns true on
        /// the frame the last held key comes up.
        /// </summary>
        public ButtonControl anyKey { get; } = new ButtonControl();
        public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter]; public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote]; public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon]; public KeyControl commaKey => this[Key.Comma]; public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash]; public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket]; public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus]; public KeyControl equalsKey => this[Key.Equals]; public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B]; public KeyControl cKey => this[Key.C]; public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E]; public KeyControl fKey => this[Key.F]; public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H]; public KeyControl iKey => this[Key.I]; public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L]; public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N]; public KeyControl oKey => this[Key.O]; public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R]; public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T]; public KeyControl uKey => this[Key.U]; public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W]; public KeyControl xKey => this[Key.X]; public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z]; public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3]; public KeyControl digit4Key => this[Key.Digit4]; public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6]; public KeyControl digit7Key => this[Key.Digit7]; public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9]; public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift]; public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt]; public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl]; public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta]; public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu]; public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow]; public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace]; public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp]; public KeyControl homeKey => this[Key.Home]; public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert]; public KeyControl deleteKey => this[Key.Delete]; public KeyControl capsLockKey => this[Key.CapsLock];
        public KeyControl numLockKey => this[Key.NumLock]; public KeyControl printScreenKey => this[Key.PrintScreen];
        public KeyControl scrollLockKey => this[Key.ScrollLock]; public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter]; public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply]; public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus]; public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals]; public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1]; public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3]; public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5]; public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7]; public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9]; public KeyControl f1Key => this[Key.F1]; public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3]; public KeyControl f4Key => this[Key.F4]; public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6]; public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9]; public KeyControl f10Key => this[Key.F10]; public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
    }

    public class Mouse
    {
        /// <summary>
        /// Mouse.current is one mouse built when the class loads, so it is never null here, unlike
        /// the Input System, where it is null when no mouse device exists.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control position { get; } = new Vector2Control { value = new Vector2(Screen.width / 2f, Screen.height / 2f) };
        public Vector2Control scroll { get; } = new Vector2Control();
        internal ButtonControl Button(int b) => b == 1 ? rightButton : b == 2 ? middleButton : leftButton;
    }
}

namespace UnityEngine
{
    /// <summary>Host side of input: queue key/button/pointer changes between frames; the player loop applies them at NextFrame.</summary>
    public static class InputFeed
    {
        static readonly List<Action> queue = new List<Action>();
        static List<Event> pending = new List<Event>();
        internal static List<Event> frameEvents = new List<Event>();
        static Vector2 delta, pointer = new Vector2(Screen.width / 2f, Screen.height / 2f);
        static readonly bool[] held = new bool[3];
        internal static Vector2 GuiPointer => Gui(Mouse.current.position.value);
        static Vector2 Gui(Vector2 p) => new Vector2(p.x, Screen.height - p.y);
        static Event Make(EventType t, Vector2 at) => new Event { type = t, screen = Gui(at) };

        public static void Key(Key k, bool down)
        {
            queue.Add(() => Keyboard.current[k].Set(down));
            if (down) { var e = Make(EventType.KeyDown, pointer); e.keyCode = ToKeyCode(k); pending.Add(e); }
        }
        public static void Button(int button, bool down)
        {
            held[button] = down;
            queue.Add(() => Mouse.current.Button(button).Set(down));
            var e = Make(down ? EventType.MouseDown : EventType.MouseUp, pointer); e.button = button; e.clickCount = 1; pending.Add(e);
        }
        public static void MoveMouse(Vector2 d) => delta += d;
        public static void Pointer(Vector2 screenPosition)
        {
            var p = pointer = screenPosition;
            queue.Add(() => Mouse.current.position.value = p);
            for (int b = 0; b < 3; b++) if (held[b]) { var e = Make(EventType.MouseDrag, p); e.button = b; pending.Add(e); break; }
        }
        public static void Type(string text)
        {
            foreach (char c in text)
            {
                var e = Make(EventType.KeyDown, pointer);
                if (c == '\n' || c == '\r') { e.keyCode = KeyCode.Return; e.character = '\n'; }
                else if (c == '\b') e.keyCode = KeyCode.Backspace;
                else if (c == '\t') { e.keyCode = KeyCode.Tab; e.character = '\t'; }
                else e.character = c;
                pending.Add(e);
            }
        }
        public static void NextFrame()
        {
            var kb = Keyboard.current; var m = Mouse.current;
            foreach (var k in kb.keys) k.Clear();
            kb.anyKey.Clear(); m.leftButton.Clear(); m.rightButton.Clear(); m.middleButton.Clear();
            m.delta.value = delta; delta = Vector2.zero; m.scroll.value = Vector2.zero;
            foreach (var a in queue) a();
            queue.Clear();
            bool any = false, pressed = false;
            foreach (var k in kb.keys) { any |= k.down; pressed |= k.pressed; }
            kb.anyKey.down = any; kb.anyKey.pressed = pressed;
            frameEvents = pending; pending = new List<Event>();
        }

        internal static KeyCode ToKeyCode(Key k)
        {
            if (k >= InputSystem.Key.A && k <= InputSystem.Key.Z) return KeyCode.A + (k - InputSystem.Key.A);
            if (k >= InputSystem.Key.Digit1 && k <= InputSystem.Key.Digit9) return KeyCode.Alpha1 + (k - InputSystem.Key.Digit1);
            if (k >= InputSystem.Key.Numpad0 && k <= InputSystem.Key.Numpad9) return KeyCode.Keypad0 + (k - InputSystem.Key.Numpad0);
            if (k >= InputSystem.Key.F1 && k <= InputSystem.Key.F12) return KeyCode.F1 + (k - InputSystem.Key.F1);
            switch (k)
            {
                case InputSystem.Key.Space: return KeyCode.Space; case InputSystem.Key.Enter: return KeyCode.Return;
                case InputSystem.Key.Tab: return KeyCode.Tab; case InputSystem.Key.Backquote: return KeyCode.BackQuote;
                case InputSystem.Key.Quote: return KeyCode.Quote; case InputSystem.Key.Semicolon: return KeyCode.Semicolon;
                case InputSystem.Key.Comma: return KeyCode.Comma; case InputSystem.Key.Period: return KeyCode.Period;
                case InputSystem.Key.Slash: return KeyCode.Slash; case InputSystem.Key.Backslash: return KeyCode.Backslash;
                case InputSystem.Key.LeftBracket: return KeyCode.LeftBracket; case InputSystem.Key.RightBracket: return KeyCode.RightBracket;
                case InputSystem.Key.Minus: return KeyCode.Minus; case InputSystem.Key.Equals: return KeyCode.Equals;
                case InputSystem.Key.Digit0: return KeyCode.Alpha0;
                case InputSystem.Key.LeftShift: return KeyCode.LeftShift; case InputSystem.Key.RightShift: return KeyCode.RightShift;
                case InputSystem.Key.LeftAlt: return KeyCode.LeftAlt; case InputSystem.Key.RightAlt: return KeyCode.RightAlt;
                case InputSystem.Key.LeftCtrl: return KeyCode.LeftControl; case InputSystem.Key.RightCtrl: return KeyCode.RightControl;
                case InputSystem.Key.LeftMeta: return KeyCode.LeftCommand; case InputSystem.Key.RightMeta: return KeyCode.RightCommand;
                case InputSystem.Key.ContextMenu: return KeyCode.Menu; case InputSystem.Key.Escape: return KeyCode.Escape;
                case InputSystem.Key.LeftArrow: return KeyCode.LeftArrow; case InputSystem.Key.RightArrow: return KeyCode.RightArrow;
                case InputSystem.Key.UpArrow: return KeyCode.UpArrow; case InputSystem.Key.DownArrow: return KeyCode.DownArrow;
                case InputSystem.Key.Backspace: return KeyCode.Backspace; case InputSystem.Key.PageDown: return KeyCode.PageDown;
                case InputSystem.Key.PageUp: return KeyCode.PageUp; case InputSystem.Key.Home: return KeyCode.Home;
                case InputSystem.Key.End: return KeyCode.End; case InputSystem.Key.Insert: return KeyCode.Insert;
                case InputSystem.Key.Delete: return KeyCode.Delete; case InputSystem.Key.CapsLock: return KeyCode.CapsLock;
                case InputSystem.Key.NumLock: return KeyCode.Numlock; case InputSystem.Key.PrintScreen: return KeyCode.Print;
                case InputSystem.Key.ScrollLock: return KeyCode.ScrollLock; case InputSystem.Key.Pause: return KeyCode.Pause;
                case InputSystem.Key.NumpadEnter: return KeyCode.KeypadEnter; case InputSystem.Key.NumpadDivide: return KeyCode.KeypadDivide;
                case InputSystem.Key.NumpadMultiply: return KeyCode.KeypadMultiply; case InputSystem.Key.NumpadPlus: return KeyCode.KeypadPlus;
                case InputSystem.Key.NumpadMinus: return KeyCode.KeypadMinus; case InputSystem.Key.NumpadPeriod: return KeyCode.KeypadPeriod;
                case InputSystem.Key.NumpadEquals: return KeyCode.KeypadEquals;
                default: return KeyCode.None;
            }
        }
    }

    /// <summary>
    /// This enum holds only a subset of Unity's KeyCode members, with Unity's numbers for those it
    /// lists. It has no joystick buttons, no Mouse3 to Mouse6 and no shifted-symbol codes such as
    /// Exclaim, so code naming those members will not compile against this stub.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon = 59, Equals = 61,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V,
        W, X, Y, Z, Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303,
        LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Print = 316, Menu = 319, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }
}
