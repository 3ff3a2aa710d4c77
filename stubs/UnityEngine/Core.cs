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
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static float smoothDeltaTime { get; private set; }
        public static int frameCount => s_Frame;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {

        static void Write(LogType type, string message)
        {
            Console.Out.WriteLine(message);
            Console.Out.Flush();
            // Only errors, exceptions and asserts get a stack trace here; Log and Warning pass an
            // empty one, whereas Unity by default traces those too.
            string trace = type == LogType.Error || type == LogType.Exception || type == LogType.Assert ? Environment.StackTrace : "";
            Application.RaiseLog(message, trace, type);
        }
        static string Str(object o) => o == null ? "Null" : o.ToString();

        public static void Log(object message) => Write(LogType.Log, Str(message));
        public static void LogWarning(object message) => Write(LogType.Warning, Str(message));
        public static void LogError(object message) => Write(LogType.Error, Str(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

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
        /// <summary>
        /// Both names are fixed strings in this stub; Unity reads them from the build's player
        /// settings.
        /// </summary>
        public static string productName => "Valheim";
        public static string companyName => "IronGate";
        public static string persistentDataPath
        {
            get
            {
                string p = EngineLoop.DataFolder;
                // This Linux-style folder is used on every OS whenever EngineLoop.DataFolder is
                // empty; Unity picks a folder per platform, such as one under AppData on Windows.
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
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    /// <summary>The player's stored preferences, kept as Unity keeps them on Linux: the file "prefs" in the
    /// persistent data folder, one &lt;pref name="language" type="string"&gt;French&lt;/pref&gt; per value.</summary>
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue)
        {
            // The prefs file is parsed again on each call and nothing here can write it, unlike
            // Unity, which loads preferences into memory once and can save them.
            string file = Path.Combine(Application.persistentDataPath, "prefs");
            if (!File.Exists(file)) return defaultValue;
            var pref = System.Xml.Linq.XDocument.Load(file).Root?.Elements("pref").FirstOrDefault(e => (string)e.Attribute("name") == key && (string)e.Attribute("type") == "string");
            return pref != null ? pref.Value : defaultValue;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Null in this stub, the value Unity gives only when it runs with no graphics
        /// device.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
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
    /// <summary>The scene module's namespace, imported by MountStamina.cs.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEventBase { }
    public class UnityEvent<T0> : UnityEventBase
    {
        System.Collections.Generic.List<UnityAction<T0>> m_Calls = new();
        /// <summary>
        /// Nothing can add to m_Calls here, so Invoke calls no listener; Unity's UnityEvent runs
        /// the listeners added through AddListener or set up in the inspector.
        /// </summary>
        public void Invoke(T0 a) { foreach (var c in m_Calls.ToArray()) c(a); }
    }
}
