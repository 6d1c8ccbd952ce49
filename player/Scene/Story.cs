using System.Collections.Generic;
using System.Linq;
using MelvaRex.Replay;
using UnityEngine;

namespace Player
{
    public static partial class GameScene
    {
        public const string DemoSequence = "Game/Levels/StoryDemo";
        public const string ReleaseSequence = "Game/Levels/StoryRelease";
        public const string BonusLevelFolder = "Game/Levels/Bonus";

        /// <summary>The story: StoryModeManager with its level lists, and the replays.</summary>
        private static void BuildStory()
        {
            var story = new GameObject("StoryModeManager").AddComponent<StoryModeManager>();
            TextAsset demo = Resources.Load<TextAsset>(DemoSequence);
            TextAsset release = Resources.Load<TextAsset>(ReleaseSequence);
            SetField(story, "demoSequenceFile", demo);
            SetField(story, "releaseSequenceFile", release);
            // What the build's sequence step leaves in the scene: the levels of this variant's list,
            // the pool of both lists, and every bonus level.
            story.levels = Levels(MelvaRex.Init.IsDemoVersion ? demo : release);
            SetField(story, "buildLevelPool", Levels(demo).Union(Levels(release)).ToList());
            story.bonusLevels = Resources.LoadAll<LevelData>(BonusLevelFolder).Where(l => l.isBonusLevel).ToList();

            new GameObject("ReplayManager").AddComponent<ReplayManager>();
            new GameObject("HighScoreManager").AddComponent<HighScoreManager>();
        }

        /// <summary>The LevelData assets of a sequence file: one Resources path a line.</summary>
        static List<LevelData> Levels(TextAsset sequence) =>
            sequence.text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0)
                .Select(Resources.Load<LevelData>).ToList();
    }
}
