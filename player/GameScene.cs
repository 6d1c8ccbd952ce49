using UnityEngine;

namespace Player
{
    /// <summary>
    /// The scene as the engine would load it: its objects made from the game's own classes, their
    /// serialized references filled in, then woken together. Each part of the scene is built in its
    /// own file under Scene/.
    /// </summary>
    public static partial class GameScene
    {
        public const string CompanyName = "MelvaRex";
        public const string ProductName = "NumberMatrix";
        public const string Version = "1.0";

        public static void Load()
        {
            EngineHost.Configure(CompanyName, ProductName, Version);
            EngineHost.LoadScene(Build);
        }

        private static void Build()
        {
            RegisterPrefabs();
            BuildServices();
            BuildStory();
            BuildScreens();
        }
    }
}
