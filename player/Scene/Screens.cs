namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The canvas with the ScreenManager and every screen under it, and the Init object.</summary>
        private static void BuildScreens()
        {
        }
    }
}
