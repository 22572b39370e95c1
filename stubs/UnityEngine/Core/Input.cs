// Stand-in for Unity's Input and KeyCode (Unity can't be had here): the host or a test sets keys (mouse buttons too) and text for the next frame.
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    static readonly HashSet<KeyCode> s_Held = new(), s_Down = new HashSet<KeyCode>(), s_TapRelease = new HashSet<KeyCode>();
    static readonly List<KeyValuePair<KeyCode, int>> s_Queue = new();   // 0 press, 1 release, 2 tap
    static string s_String = "", s_NextString = "";

    // Stub-only setters, applied when the next frame starts.
    public static void Press(KeyCode key) => s_Queue.Add(new KeyValuePair<KeyCode, int>(key, 0));
    public static void Release(KeyCode key) => s_Queue.Add(new KeyValuePair<KeyCode, int>(key, 1));
    public static void Tap(KeyCode key) => s_Queue.Add(new KeyValuePair<KeyCode, int>(key, 2));
    public static void Type(string text) => s_NextString += text;

    internal static void BeginFrame()
    {
        foreach (var k in s_TapRelease) s_Held.Remove(k);
        s_TapRelease.Clear();
        foreach (var e in s_Queue)
        {
            if (e.Value == 1) { s_Held.Remove(e.Key); continue; }
            if (s_Held.Add(e.Key)) s_Down.Add(e.Key);
            if (e.Value == 2) s_TapRelease.Add(e.Key);
        }
        s_Queue.Clear();
        s_String = s_NextString; s_NextString = "";
    }
    internal static void EndFrame() { s_Down.Clear(); s_String = ""; }
    internal static void Reset() { EndFrame(); s_Held.Clear(); s_TapRelease.Clear(); s_Queue.Clear(); s_NextString = ""; }

    public static bool GetKey(KeyCode key) => s_Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    /// <summary>
    /// Always zero in this stub, unlike Unity, where it is the current mouse position in pixels.
    /// </summary>
    public static Vector3 mousePosition => Vector3.zero;
    /// <summary>
    /// Always zero in this stub, unlike Unity, where it is the scroll wheel movement of the current
    /// frame.
    /// </summary>
    public static Vector2 mouseScrollDelta => Vector2.zero;
    public static string inputString => s_String;

}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
    LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows, AltGr,
    Help = 315, Print, SysReq, Break, Menu,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}
