// Stand-in for the Unity engine (Time, Input, Debug, Application, Screen, Resources): a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    /// <summary>Keys and axes as the host sets them (SetKey, TapKey, SetAxis); down/up edges are taken at each frame's start.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_prev = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_tapped = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        /// <summary>Host: holds or releases a key (mouse buttons are KeyCode.Mouse0..6).</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) { s_held.Add(key); s_tapped.Remove(key); }
            else s_held.Remove(key);
        }
        /// <summary>Host: presses and releases a key within the next frame.</summary>
        public static void TapKey(KeyCode key) { s_tapped.Add(key); }
        /// <summary>Host: sets an axis ("Mouse X", "Mouse Y", "Horizontal", ...) until it is set again.</summary>
        public static void SetAxis(string axisName, float value) { s_axes[axisName] = value; }

        internal static void BeginFrame()
        {
            s_down.Clear(); s_up.Clear();
            foreach (KeyCode k in s_held) if (!s_prev.Contains(k)) s_down.Add(k);
            foreach (KeyCode k in s_prev) if (!s_held.Contains(k)) s_up.Add(k);
            foreach (KeyCode k in s_tapped) { s_down.Add(k); s_up.Add(k); }
            s_prev.Clear();
            foreach (KeyCode k in s_held) s_prev.Add(k);
            s_frameTaps.Clear();
            foreach (KeyCode k in s_tapped) s_frameTaps.Add(k);
            s_tapped.Clear();
        }
        private static readonly HashSet<KeyCode> s_frameTaps = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_frameTaps.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        /// <summary>
        /// An axis that was never set reads 0 here, while Unity throws an ArgumentException for an
        /// axis name missing from its input settings.
        /// </summary>
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;
        /// <summary>The wheel, as the host sets it.</summary>
        public static Vector2 mouseScrollDelta { get; set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString() ?? "Null", "", LogType.Log);
        /// <summary>
        /// The context object is dropped here, while Unity keeps it with the console entry so the
        /// editor can select that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Emit(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Emit(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Application.Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Emit(string condition, string stack, LogType type)
        {
            if (type == LogType.Log) Console.WriteLine(condition);
            else Console.Error.WriteLine("[" + type + "] " + condition + (stack.Length > 0 ? "\n" + stack : ""));
            logMessageReceived?.Invoke(condition, stack, type);
        }

        /// <summary>
        /// This is always true here, while in Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        // The game's data folder (characters, worlds, prefs); the host points it at its root.
        public static string persistentDataPath { get; set; } = System.IO.Directory.GetCurrentDirectory();
    }

    // The player's preferences, read from <data>/prefs.txt ("key=value" lines).
    public static class PlayerPrefs
    {
        static System.Collections.Generic.Dictionary<string, string> s_values;

        public static string GetString(string key, string defaultValue = "")
        {
            // Values are read once, on the first call, from prefs.txt under persistentDataPath,
            // and are never written back; Unity's PlayerPrefs keeps values in per-platform storage
            // and offers setters such as SetString.
            if (s_values == null)
            {
                s_values = new System.Collections.Generic.Dictionary<string, string>();
                string path = System.IO.Path.Combine(Application.persistentDataPath, "prefs.txt");
                if (System.IO.File.Exists(path))
                    foreach (string line in System.IO.File.ReadAllLines(path))
                        if (line.IndexOf('=') > 0) s_values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return s_values.TryGetValue(key, out string value) ? value : defaultValue;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed defaults that the host may overwrite, while Unity's width and height are
        /// read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>(true).ToArray();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7,
        JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15,
    }
}
