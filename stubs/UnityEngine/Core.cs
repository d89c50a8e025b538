// Stand-in for Unity's Time, Screen, Application, Debug, Input and the script attributes.
// Time and Input are driven by the player loop (PlayerLoop), which the player program and tests drive.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch real = System.Diagnostics.Stopwatch.StartNew();
        public static int frameCount { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; private set; }
        public static float realtimeSinceStartup => (float)real.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => real.Elapsed.TotalSeconds;
        // As Unity's, the scaled clock takes at most a third of a second a frame; the unscaled one is real time.
        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            deltaTime = Math.Min(step, 1f / 3f);
            unscaledTimeAsDouble += step;
            timeAsDouble += deltaTime;
        }
        internal static void Reset() { frameCount = 0; deltaTime = unscaledDeltaTime = 0; timeAsDouble = unscaledTimeAsDouble = 0; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct Resolution { public int width, height; }
    public struct DisplayInfo { public int width, height; public string name; public RectInt workArea; }

    // A 1600 x 1000 window on a display of the same size.
    public static class Screen
    {
        public static int width { get; private set; } = 1600;
        public static int height { get; private set; } = 1000;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = 1600, height = 1000 };
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1600, height = 1000, name = "Display", workArea = new RectInt(0, 0, 1600, 1000) };
        /// <summary>
        /// Width and height change at once, whereas Unity applies a resolution switch only when the
        /// current frame has finished.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w; height = h; fullScreenMode = mode;
            fullScreen = mode != FullScreenMode.Windowed;
        }
        public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public static class Application
    {
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion => "6000.0";
        public static string cloudProjectId => "";
        public static event Action quitting;
        /// <summary>
        /// This event is never raised in the stub, unlike Unity, which raises it whenever the
        /// player window gains or loses focus.
        /// </summary>
        public static event Action<bool> focusChanged;
        /// <summary>
        /// Quit only sets the loop's quit flag and does not raise quitting itself, unlike Unity's
        /// Quit, which raises quitting before the player closes.
        /// </summary>
        public static void Quit() => PlayerLoop.QuitRequested = true;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    // Input state of the current frame, from the steps the player loop applies.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly Queue<Action> steps = new Queue<Action>();
        static readonly List<Event> events = new List<Event>();
        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        // Driver side: each call queues the frames of one gesture; points are in screen pixels, y down.
        public static void QueueMouseMove(float x, float y) => steps.Enqueue(() => MoveTo(x, y));
        public static void QueueClick(float x, float y, int button = 0, KeyCode modifier = KeyCode.None)
        {
            steps.Enqueue(() => { MoveTo(x, y); if (modifier != KeyCode.None) Press(modifier, '\0', false); Press(KeyCode.Mouse0 + button, '\0', true); });
            steps.Enqueue(() => { Release(KeyCode.Mouse0 + button, true); if (modifier != KeyCode.None) Release(modifier, false); });
        }
        public static void QueueDrag(float x, float y, float toX, float toY)
        {
            steps.Enqueue(() => { MoveTo(x, y); Press(KeyCode.Mouse0, '\0', true); });
            for (int i = 1; i <= 4; i++) { float t = i / 4f; steps.Enqueue(() => MoveTo(x + (toX - x) * t, y + (toY - y) * t)); }
            steps.Enqueue(() => Release(KeyCode.Mouse0, true));
        }
        // Notches of the wheel at a point: positive away from the user (up), as Unity's mouseScrollDelta.
        public static void QueueScroll(float x, float y, float notches) => steps.Enqueue(() => { MoveTo(x, y); mouseScrollDelta = new Vector2(0f, notches); events.Add(new Event { type = EventType.ScrollWheel }); });
        public static void QueueKey(KeyCode key)
        {
            steps.Enqueue(() => Press(key, '\0', false));
            steps.Enqueue(() => Release(key, false));
        }
        /// <summary>
        /// Typed characters reach only the IMGUI event list, so GetKey and GetKeyDown see nothing.
        /// In Unity, each typed key also shows up as held and pressed.
        /// </summary>
        public static void QueueText(string text) => steps.Enqueue(() => { foreach (char c in text) events.Add(new Event { type = EventType.KeyDown, character = c, keyCode = KeyCode.None }); });
        public static bool Idle => steps.Count == 0;

        static void MoveTo(float x, float y) => mousePosition = new Vector3(x, Screen.height - y, 0f);
        static void Press(KeyCode key, char c, bool mouse)
        {
            held.Add(key); down.Add(key);
            events.Add(mouse ? new Event { type = EventType.MouseDown, button = key - KeyCode.Mouse0 } : new Event { type = EventType.KeyDown, keyCode = key, character = c });
        }
        static void Release(KeyCode key, bool mouse)
        {
            held.Remove(key); up.Add(key);
            events.Add(mouse ? new Event { type = EventType.MouseUp, button = key - KeyCode.Mouse0 } : new Event { type = EventType.KeyUp, keyCode = key });
        }

        internal static void BeginFrame()
        {
            down.Clear(); up.Clear(); events.Clear(); mouseScrollDelta = Vector2.zero;
            if (steps.Count > 0) steps.Dequeue()();
        }
        internal static List<Event> TakeEvents() => new List<Event>(events);
        internal static void Clear() { held.Clear(); down.Clear(); up.Clear(); steps.Clear(); events.Clear(); mousePosition = Vector3.zero; }
    }
}
