namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The prefabs that the game loads by path through Resources.Load.</summary>
        private static void RegisterPrefabs()
        {
        }
    }
}
