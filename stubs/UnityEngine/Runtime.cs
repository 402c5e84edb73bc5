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
        public static double timeAsDouble => timeD;
        public static float unscaledTime => (float)unscaledTimeD;
        public static double unscaledTimeAsDouble => unscaledTimeD;
        public static float realtimeSinceStartup => (float)unscaledTimeD;
        public static double realtimeSinceStartupAsDouble => unscaledTimeD;
        public static float timeSinceLevelLoad => (float)timeD;
        public static float deltaTime => EngineLoop.FrameTime * scale;
        public static float unscaledDeltaTime => EngineLoop.FrameTime;
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = EngineLoop.FrameTime;
        public static float fixedTime => (float)timeD;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        public static int frameCount { get; private set; }
        internal static void Advance() { frameCount++; timeD += EngineLoop.FrameTime * scale; unscaledTimeD += EngineLoop.FrameTime; }
        internal static void Reset() { timeD = 0; unscaledTimeD = 0; frameCount = 0; scale = 1f; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool isDebugBuild => false;

        static void Write(string level, string text)
        {
            var line = $"[{level}] {text}";
            lock (Lines) Lines.Add(line);
            Console.Error.WriteLine(line);
        }
        static string S(object o) => o == null ? "Null" : o.ToString();
        public static void Log(object message) => Write("Log", S(message));
        public static void Log(object message, Object context) => Write("Log", S(message));
        public static void LogFormat(string format, params object[] args) => Write("Log", string.Format(format, args));
        public static void LogWarning(object message) => Write("Warning", S(message));
        public static void LogWarning(object message, Object context) => Write("Warning", S(message));
        public static void LogWarningFormat(string format, params object[] args) => Write("Warning", string.Format(format, args));
        public static void LogError(object message) => Write("Error", S(message));
        public static void LogError(object message, Object context) => Write("Error", S(message));
        public static void LogErrorFormat(string format, params object[] args) => Write("Error", string.Format(format, args));
        public static void LogException(Exception exception) => Write("Exception", exception?.ToString() ?? "Null");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write("Assert", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write("Assert", S(message)); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void Break() { }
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
        public static bool mousePresent => true;

        public static bool GetKey(KeyCode key) { lock (gate) return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { lock (gate) return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (gate) return up.Contains(key); }
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey { get { lock (gate) return held.Count > 0; } }
        public static bool anyKeyDown { get { lock (gate) return down.Count > 0; } }
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;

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
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17,
    }
    public enum SystemLanguage { English = 10, Russian = 30, Unknown = 43 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static class Application
    {
        static string root;
        public static readonly List<string> OpenedUrls = new List<string>();
        public static bool QuitRequested { get; private set; }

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
        public static string consoleLogPath => "";

        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName { get; set; } = "Player";
        public static string companyName { get; set; } = "DefaultCompany";
        public static string identifier { get; set; } = "com.DefaultCompany.Player";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static event Action quitting;

        public static void OpenURL(string url)
        {
            lock (OpenedUrls) OpenedUrls.Add(url);
            Debug.Log("Application.OpenURL: " + url);
        }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            Debug.Log("Application.Quit(" + exitCode + ")");
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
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
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static DeviceType deviceType => DeviceType.Desktop;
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
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "Unity Technologies";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        static int w = 1920, h = 1080;
        static FullScreenMode mode = FullScreenMode.FullScreenWindow;
        public static int width => w;
        public static int height => h;
        public static float dpi => 96f;
        public static bool fullScreen { get => mode != FullScreenMode.Windowed; set => mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static FullScreenMode fullScreenMode { get => mode; set => mode = value; }
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int width, int height, bool fullscreen) { w = width; h = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { w = width; h = height; mode = fullscreenMode; }
        public static Rect safeArea => new Rect(0, 0, w, h);
        public static int sleepTimeout { get; set; }
    }

    public enum CursorMode { Auto = 0, ForceSoftware = 1 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static Texture2D Current { get; private set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Current = texture; }
    }
}
