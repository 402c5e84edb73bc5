// Stands in for the Unity engine: Time (simulated), Debug (console), Input (fed by the start), Application, SystemInfo, Screen, Cursor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Time
    {
        internal static double timeD, unscaledTimeD;
        static float scale = 1f;
        public static float time => (float)timeD;
        public static float unscaledTime => (float)unscaledTimeD;
        public static double unscaledTimeAsDouble => unscaledTimeD;
        /// <summary>
        /// Reads the simulated unscaled clock, so it moves only when a frame advances. Unity's
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledTimeD;
        public static float deltaTime => EngineLoop.FrameTime * scale;
        public static float unscaledDeltaTime => EngineLoop.FrameTime;
        public static int frameCount { get; private set; }
        internal static void Advance() { frameCount++; timeD += EngineLoop.FrameTime * scale; unscaledTimeD += EngineLoop.FrameTime; }
        internal static void Reset() { timeD = 0; unscaledTimeD = 0; frameCount = 0; scale = 1f; }
    }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();

        static void Write(string level, string text)
        {
            var line = $"[{level}] {text}";
            lock (Lines) Lines.Add(line);
            Console.Error.WriteLine(line);
        }
        static string S(object o) => o == null ? "Null" : o.ToString();
        public static void Log(object message) => Write("Log", S(message));
        public static void LogWarning(object message) => Write("Warning", S(message));
        public static void LogError(object message) => Write("Error", S(message));
        public static void LogException(Exception exception) => Write("Exception", exception?.ToString() ?? "Null");
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        LeftCommand = 310, LeftWindows = 311, RightCommand = 309, RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly object gate = new object();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";
        public static bool GetKeyDown(KeyCode key) { lock (gate) return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (gate) return up.Contains(key); }
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        // Stand-in setters: the start and tests press keys and buttons here; Down/Up states last for the next Step.
        public static class Feed
        {
            public static void KeyDown(KeyCode key) { lock (gate) { held.Add(key); down.Add(key); } }
            public static void KeyUp(KeyCode key) { lock (gate) { held.Remove(key); up.Add(key); } }
            public static void Mouse(int button, bool isDown) { if (isDown) KeyDown(KeyCode.Mouse0 + button); else KeyUp(KeyCode.Mouse0 + button); }
        }

        internal static void EndFrame() { lock (gate) { down.Clear(); up.Clear(); } mouseScrollDelta = Vector2.zero; inputString = ""; }
        internal static void Reset() { lock (gate) { held.Clear(); down.Clear(); up.Clear(); } mousePosition = Vector3.zero; mouseScrollDelta = Vector2.zero; inputString = ""; }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7
    }

    public static class Application
    {
        static string root;
        public static readonly List<string> OpenedUrls = new List<string>();

        internal static void SetRoot(string dataRoot)
        {
            root = Path.GetFullPath(dataRoot);
            foreach (var d in new[] { dataPath, persistentDataPath, streamingAssetsPath, temporaryCachePath }) Directory.CreateDirectory(d);
        }
        static string Root => root ?? Path.Combine(Path.GetTempPath(), "UnityStandIn");
        public static string dataPath => Path.Combine(Root, "Data");
        public static string persistentDataPath => Path.Combine(Root, "Persistent");
        public static string streamingAssetsPath => Path.Combine(Root, "Data", "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Root, "Cache");

        /// <summary>
        /// Always WindowsPlayer, whatever the host, unlike Unity, which reports the platform the
        /// player runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isPlaying => true;

        /// <summary>
        /// Only records and logs the URL and opens nothing, unlike Unity, which hands it to the
        /// system's browser or handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            lock (OpenedUrls) OpenedUrls.Add(url);
            Debug.Log("Application.OpenURL: " + url);
        }
    }

    public static class SystemInfo
    {
        static string id;
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (id != null) return id;
                string seed = null;
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    try { if (File.Exists(f)) { seed = File.ReadAllText(f).Trim(); break; } } catch { }
                seed ??= Environment.MachineName + "|" + Environment.UserName;
                using var sha = System.Security.Cryptography.SHA1.Create();
                return id = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
            }
        }
        public static string operatingSystem => RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : "");
        public static string processorType
        {
            get
            {
                try
                {
                    if (File.Exists("/proc/cpuinfo"))
                    {
                        var l = File.ReadLines("/proc/cpuinfo").FirstOrDefault(x => x.StartsWith("model name"));
                        if (l != null) return l.Substring(l.IndexOf(':') + 1).Trim();
                    }
                }
                catch { }
                return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.ProcessArchitecture.ToString();
            }
        }
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>
        /// A fixed name, unlike Unity, which reports the graphics device in use.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
    }

    public static class Screen
    {
        /// <summary>
        /// The size and the dpi below are fixed values, unlike Unity, which reports the current
        /// window and display.
        /// </summary>
        static int w = 1920, h = 1080;
        public static int width => w;
        public static int height => h;
        public static float dpi => 96f;
    }

    public enum CursorMode { Auto = 0 }

    public static class Cursor
    {
        public static Texture2D Current { get; private set; }
        /// <summary>
        /// Only stores the texture. hotspot and cursorMode are ignored and no cursor changes,
        /// unlike Unity.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Current = texture; }
    }
}
