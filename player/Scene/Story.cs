namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The story: StoryModeManager with its level lists, and the replays.</summary>
        private static void BuildStory()
        {
        }
    }
}
