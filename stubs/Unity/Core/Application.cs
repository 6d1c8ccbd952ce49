// Stand-in for the Unity engine: Application. Values a real build takes from its settings are set
// by the host; OpenURL and Quit are recorded for it. Nothing here is Unity's own code.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Application; unlike Unity, isFocused changes only when the host sets it,
    /// which also raises focusChanged, and persistentDataPath first takes the
    /// UNITY_PERSISTENT_DATA_PATH environment variable.
    /// </summary>
    public enum SystemLanguage { English = 10, Czech = 6, Unknown = 42 }

    public static class Application
    {
        internal static string company = "DefaultCompany", product = "Game", versionText = "1.0";

        public static bool isPlaying => true;
        public static bool isEditor => false;
        static bool focused = true;

        public static bool isFocused
        {
            get => focused;
            internal set
            {
                if (focused == value) return;
                focused = value;
                focusChanged?.Invoke(value);
            }
        }

        public static event Action<bool> focusChanged;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => product;
        public static string version => versionText;
        public static string unityVersion => "stand-in";
        public static SystemLanguage systemLanguage { get; internal set; } = SystemLanguage.English;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", company, product);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void OpenURL(string url) => EngineHost.OpenedUrls.Add(url);
        public static void Quit() => EngineHost.QuitRequested = true;
    }
}
