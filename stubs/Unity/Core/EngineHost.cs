// Stand-in for the Unity engine: what only the host (the start program or a test) calls, in one
// place (this class is split over EngineHost.*.cs files). Nothing in the game calls these. Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Where Debug messages go; null keeps them only in <see cref="Log"/>.</summary>
        public static TextWriter LogWriter = Console.Out;

        public static bool QuitRequested { get; internal set; }
        public static readonly List<string> OpenedUrls = new List<string>();

        public static IReadOnlyList<(LogType type, string message)> Log => Debug.History;

        /// <summary>Every Analytics.CustomEvent sent, in order: what a server would have received.</summary>
        public static readonly List<(string name, IDictionary<string, object> data)> AnalyticsEvents = new List<(string, IDictionary<string, object>)>();

        /// <summary>The values a real build takes from its player settings.</summary>
        public static void Configure(string companyName, string productName, string version)
        {
            Application.company = companyName;
            Application.product = productName;
            Application.versionText = version;
        }

        /// <summary>The window comes to the front or goes to the background.</summary>
        public static void SetFocus(bool focused) => Application.isFocused = focused;

        public static float FrameSeconds
        {
            get => Time.frameSeconds;
            set => Time.frameSeconds = value;
        }

        /// <summary>
        /// Builds the scene as a scene load would: the [RuntimeInitializeOnLoadMethod] methods run
        /// first, then the objects are made with no messages sent, then every live object gets Awake
        /// and OnEnable; Start follows on the first frame.
        /// </summary>
        public static void LoadScene(Action build)
        {
            RunInitializers(t => t != RuntimeInitializeLoadType.AfterSceneLoad);
            Engine.loading = true;
            try
            {
                build();
            }
            finally
            {
                Engine.EndLoading();
            }
            RunInitializers(t => t == RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunInitializers(Func<RuntimeInitializeLoadType, bool> which)
        {
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(Object).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.attr != null && which(p.attr.loadType))
                .OrderBy(p => p.attr.loadType == RuntimeInitializeLoadType.SubsystemRegistration ? 0 : 1);
            foreach (var (m, _) in methods) m.Invoke(null, null);
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Engine.Frame();
        }

        /// <summary>A prefab: an object outside the scene that gets no messages until it is instantiated.</summary>
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            bool wasLoading = Engine.loading;
            Engine.loading = true;
            var go = new GameObject(name, components);
            go.inScene = false;
            Engine.loading = wasLoading;
            return go;
        }

        /// <summary>What Resources.Load finds under this path.</summary>
        public static void RegisterPrefab(string path, Object prefab) => Resources.Prefabs[path] = prefab;

        /// <summary>The player's shutdown: OnApplicationQuit, every object destroyed, PlayerPrefs written.</summary>
        public static void Shutdown()
        {
            foreach (GameObject g in Engine.SceneObjects().Where(g => g.IsLive))
                foreach (Behaviour b in g.components.OfType<Behaviour>().Where(b => b.awoken).ToList())
                    Engine.Send(b, "OnApplicationQuit");
            foreach (GameObject root in Engine.SceneRoots()) Engine.DestroyNow(root);
            PlayerPrefs.Save();
            QuitRequested = true;
        }

        /// <summary>Drops everything, as a fresh start of the player would (between tests).</summary>
        public static void Reset()
        {
            Engine.Clear();
            Time.Reset();
            PlayerPrefs.Forget();
            Resources.Forget();
            Resources.Prefabs.Clear();
            QuitRequested = false;
            OpenedUrls.Clear();
            AnalyticsEvents.Clear();
            InputSystem.InputHost.Reset();
            ResetSettings();
            lock (Debug.History) Debug.History.Clear();
        }
    }
}
