using MelvaRex.Utils.Actions;
using MelvaRex.Utils.TimeUtil;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    /// <summary>
    /// The scene as the engine would load it: its objects made from the game's own classes, their
    /// serialized references filled in, then woken together.
    /// </summary>
    public static class GameScene
    {
        public const string CompanyName = "MelvaRex";
        public const string ProductName = "NumberMatrix";
        public const string Version = "1.0";

        public static void Load()
        {
            EngineHost.Configure(CompanyName, ProductName, Version);
            EngineHost.LoadScene(Build);
        }

        /// <summary>The prefabs that the game loads by path through Resources.Load.</summary>
        private static void RegisterPrefabs()
        {
        }

        private static void Build()
        {
            RegisterPrefabs();
            new GameObject("ActionManager").AddComponent<ActionManager>();
            new GameObject("TimeManager").AddComponent<TimeManager>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
        }
    }
}
