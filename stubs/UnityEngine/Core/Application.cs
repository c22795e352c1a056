// Stand-in for Unity's Application, Screen and Cursor (state holders; the host may set screen size).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, French = 14, German = 15, Spanish = 34, Unknown = 42 }

    public static class Application
    {
        /// <summary>
        /// Each path getter creates its folder under the working directory's UnityData on every
        /// read, whereas Unity returns platform-specific install and user folders.
        /// </summary>
        static string Under(string sub)
        {
            string p = Path.Combine(Directory.GetCurrentDirectory(), "UnityData", sub);
            Directory.CreateDirectory(p);
            return p;
        }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string identifier => companyName + "." + productName;
        /// <summary>
        /// Fixed to WindowsPlayer whatever the host system, unlike Unity, which reports the
        /// platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => Under("Data");
        public static string persistentDataPath => Under("Persistent");
        public static string streamingAssetsPath => Under("StreamingAssets");
        public static string temporaryCachePath => Under("Temp");
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        /// <summary>Vrai après un appel à Quit (l'hôte peut s'arrêter).</summary>
        public static bool quitRequested { get; private set; }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Unity ends the player here, but this stub only logs, sets quitRequested and raises
        /// quitting at once, so the process keeps running.
        /// </summary>
        public static void Quit(int exitCode)
        {
            Debug.Log("Application.Quit(" + exitCode + ")");
            quitRequested = true;
            quitting?.Invoke();
        }
        /// <summary>
        /// Only logs the URL, whereas Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width, height;
        public int refreshRate;
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        /// <summary>Modifiables par l'hôte (1920x1080 par défaut).</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; fullScreen = mode != FullScreenMode.Windowed; }
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
