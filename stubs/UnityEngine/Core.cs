// Stand-in of the Unity engine (UnityEngine): Time, Debug, Application, Screen, PlayerPrefs, SystemInfo, LayerMask,
// SceneManagement placeholders.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static double s_Time, s_Unscaled, s_FixedTime;
        internal static float s_Delta, s_UnscaledDelta;
        internal static int s_Frame;
        internal static bool s_InFixed;

        internal static void BeginFrame(float dt)
        {
            s_UnscaledDelta = Math.Min(dt, maximumDeltaTime);
            s_Delta = s_UnscaledDelta * timeScale;
            s_Time += s_Delta;
            s_Unscaled += dt;
            s_Frame++;
            smoothDeltaTime = smoothDeltaTime * 0.8f + s_Delta * 0.2f;
        }

        public static float time => s_InFixed ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static float smoothDeltaTime { get; private set; }
        public static float timeSinceLevelLoad => (float)s_Time;
        public static int frameCount => s_Frame;
        public static bool inFixedTimeStep => s_InFixed;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static ILogger unityLogger { get; } = new Logger();

        static void Write(LogType type, string message)
        {
            Console.Out.WriteLine(message);
            Console.Out.Flush();
            string trace = type == LogType.Error || type == LogType.Exception || type == LogType.Assert ? Environment.StackTrace : "";
            Application.RaiseLog(message, trace, type);
        }
        static string Str(object o) => o == null ? "Null" : o.ToString();

        public static void Log(object message) => Write(LogType.Log, Str(message));
        public static void Log(object message, Object context) => Write(LogType.Log, Str(message));
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Str(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Str(message));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, Str(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Str(message));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Str(message)); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }

    public interface ILogger
    {
        bool logEnabled { get; set; }
        void Log(LogType logType, object message);
    }
    public class Logger : ILogger
    {
        public bool logEnabled { get; set; } = true;
        public void Log(LogType logType, object message)
        {
            if (!logEnabled) return;
            switch (logType)
            {
                case LogType.Warning: Debug.LogWarning(message); break;
                case LogType.Error: case LogType.Assert: case LogType.Exception: Debug.LogError(message); break;
                default: Debug.Log(message); break;
            }
        }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WindowsEditor = 7, LinuxEditor = 16 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        [ThreadStatic] static bool s_InLog;

        internal static void RaiseLog(string condition, string trace, LogType type)
        {
            if (s_InLog) return;
            s_InLog = true;
            try
            {
                logMessageReceived?.Invoke(condition, trace, type);
                logMessageReceivedThreaded?.Invoke(condition, trace, type);
            }
            catch { }
            finally { s_InLog = false; }
        }

        public static bool isBatchMode => Environment.GetCommandLineArgs().Any(a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string productName => "Valheim";
        public static string companyName => "IronGate";
        public static string identifier => "com.IronGate.Valheim";
        public static string version => "0.221.4";
        public static string unityVersion => "2022.3.62f1";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "valheim_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), companyName, productName);
        public static string persistentDataPath
        {
            get
            {
                string p = EngineLoop.DataFolder;
                if (string.IsNullOrEmpty(p))
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    p = Path.Combine(home, ".config", "unity3d", companyName, productName);
                }
                return p;
            }
        }
        public static bool isQuitting { get; private set; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            isQuitting = true;
            EngineLoop.QuitRequested = true;
            EngineLoop.ExitCode = exitCode;
            EngineLoop.RunMessage("OnApplicationQuit");
            quitting?.Invoke();
        }
        public static void OpenURL(string url) { }
    }

    public enum SystemLanguage { English = 10, German = 15, French = 14, Spanish = 34, Russian = 30, Unknown = 43 }

    public struct Resolution { public int width, height; public int refreshRate; public override string ToString() => $"{width} x {height} @ {refreshRate}Hz"; }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    /// <summary>The player's stored preferences, kept as Unity keeps them on Linux: the file "prefs" in the
    /// persistent data folder, one &lt;pref name="language" type="string"&gt;French&lt;/pref&gt; per value.</summary>
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue)
        {
            string file = Path.Combine(Application.persistentDataPath, "prefs");
            if (!File.Exists(file)) return defaultValue;
            var pref = System.Xml.Linq.XDocument.Load(file).Root?.Elements("pref").FirstOrDefault(e => (string)e.Attribute("name") == key && (string)e.Attribute("type") == "string");
            return pref != null ? pref.Value : defaultValue;
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static int maxTextureSize => 16384;
        public static bool supportsComputeShaders => false;
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => Environment.MachineName.GetHashCode().ToString("x8");
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public struct LayerMask
    {
        int m_Mask;
        internal static readonly string[] s_Names = new string[32]
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "smoke", ""
        };
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_Names, layerName);
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
        public bool isLoaded => true;
        public int buildIndex => 0;
        public bool IsValid() => true;
        public GameObject[] GetRootGameObjects() =>
            Object.LiveObjects().OfType<GameObject>().Where(g => g.transform.parent == null).ToArray();
    }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
        public static int sceneCount => 1;
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        System.Collections.Generic.List<UnityAction> m_Calls = new();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        System.Collections.Generic.List<UnityAction<T0>> m_Calls = new();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 a) { foreach (var c in m_Calls.ToArray()) c(a); }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; }
    }
}
