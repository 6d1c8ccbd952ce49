using System.IO;
using System.Linq;
using MelvaRex;
using MelvaRex.Screen;
using MelvaRex.UI;
using MelvaRex.UI.Dialog;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The build variants from the main menu, typed as the player's commands; this file is built both ways.</summary>
    public abstract class BuildVariantScene : PlayerScene
    {
        protected const string ConsentTitle = "ANONYMOUS STATISTICS";

        protected static readonly string[] PlayEntriesLockedInTheDemo = { "neverEndingButton", "playerVsCpuButton", "playerVsPlayerButton", "networkButton" };

        protected static bool Logged(string text) => EngineHost.Log.Any(l => l.message.Contains(text));
    }

#if DEMO
    /// <summary>The demo build (dotnet test -p:Demo=true): its locks, its popups, its version label and its help.</summary>
    public class DemoBuildTests : BuildVariantScene
    {
        /// <summary>Past the splash on a first start: the demo popup, then the statistics question.</summary>
        private void MainMenu() => Run("key Space", "frames 200", "click continueButton", "frames 60", "click buttonNo", "frames 30");

        [Fact]
        public void TheMenuLocksWhatTheDemoLacks()
        {
            MainMenu();
            string[] locked = PlayEntriesLockedInTheDemo.Concat(new[] { "creditsButton", "levelEditorButton" }).ToArray();
            Button[] buttons = ScreenManager.Instance.GetComponentsInChildren<Button>(true).Where(b => locked.Contains(b.name)).ToArray();
            Assert.Equal(locked.Length, buttons.Length);
            Assert.All(buttons, b => Assert.False(b.interactable));
            Assert.All(buttons, b => Assert.True(b.transform.Find("LockIcon").gameObject.activeSelf));

            Run("click creditsButton", "frames 60", "click levelEditorButton", "frames 60");
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
            // Up from Play: Exit, then past the locked Credits to Help.
            Run("key UpArrow", "key UpArrow", "key Enter", "frames 60");
            Assert.Equal(BaseScreen.Type.HELP, Current);

            Run("key Escape", "frames 60", "click playButton", "frames 30");
            foreach (string entry in PlayEntriesLockedInTheDemo) Run("click " + entry, "frames 30");
            Assert.False(Logged("Play mode selected"));
            Assert.Contains("Player vs CPU", Texts);
            Run("click storyButton", "frames 30");
            Assert.Contains("New game", Texts);
        }

        [Fact]
        public void TheStartPopupShowsOnceOnTheFirstVisitBeforeTheStatisticsQuestion()
        {
            Run("key Space", "frames 200");
            var popup = Assert.IsType<DemoStartPopup>(DialogManager.Instance.GetCurrentDialog());
            Assert.Contains("v1.0  DEMO", Texts);
            Assert.DoesNotContain(ConsentTitle, Texts);
            // The store has no address yet: its button stays disabled.
            Assert.False(popup.transform.Find("Panel/steamButton").GetComponent<Button>().interactable);
            Run("click steamButton", "frames 30");
            Assert.Empty(EngineHost.OpenedUrls);

            Run("click continueButton", "frames 60");
            Assert.Contains(ConsentTitle, Texts);
            Run("click buttonNo", "frames 30", "click helpButton", "frames 60", "key Escape", "frames 200");
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
            Assert.Null(DialogManager.Instance.GetCurrentDialog());

            Restart();
            Run("key Space", "frames 200");
            Assert.Contains("Exit", Texts);
            Assert.Null(DialogManager.Instance.GetCurrentDialog());
        }

        [Fact]
        public void HelpHidesTheBonusesTheDemoStoryLacks()
        {
            MainMenu();
            var bonuses = LevelData.RandomBonusPool(false);
            foreach (int bonus in bonuses) PersistenceManager.Instance.DiscoverBonus(bonus);
            var shown = bonuses.Where(StoryModeManager.Instance.IsBonusInStory).ToList();
            Assert.InRange(shown.Count, 1, bonuses.Count() - 1);

            Run("click helpButton", "frames 60");
            var cards = ScreenManager.Instance.GetCurrentScreen().GetComponentsInChildren<BonusHelpCard>()
                .Select(card => card.transform.Find("nameText").GetComponent<TMP_Text>().text);
            var names = shown.Select(b => LocalizationManager.Instance.Get($"bonus.{BonusHelpCard.LocalizationKeyFor(b)}.tooltip_name"));
            Assert.Equal(names.OrderBy(n => n), cards.OrderBy(n => n));
        }

        [Fact]
        public void AFullyPlayedStoryRunEndsWithTheDemoEndPopup()
        {
            MainMenu();
            // The demo's levels on a one-row board, which the player wins whatever cell he takes.
            StoryModeManager story = StoryModeManager.Instance;
            story.levels = story.levels.Select(level =>
            {
                LevelData row = Object.Instantiate(level);
                row.rows = 1;
                row.columns = 3;
                row.useExplicitGrid = true;
                row.explicitCells = Enumerable.Range(0, 3).Select(_ => new LevelData.CellDef { type = LevelData.CellType.Number, value = 5 }).ToList();
                row.whoStarts = NumberMatrixGame.StartPlayer.Player;
                row.axisAssignment = NumberMatrixGame.AxisAssignment.PlayerHorizontal;
                return row;
            }).ToList();
            // A full hi-score table: the run's total stays out of it, so no signing comes before the end.
            for (int i = 0; i < 10; i++) HighScoreManager.Instance.AddStoryRunScore("Best", 100000, HighScoreManager.Board.Story, null);

            Run("click playButton", "frames 30", "click storyButton", "frames 30", "click storyNewGameButton", "frames 30", "click Slot1", "frames 120");
            Assert.Equal(BaseScreen.Type.GAME, Current);
            // Enter takes a cell, skips an intro and goes on at "press any key", until the run is over.
            for (int i = 0; i < 300 && !(DialogManager.Instance.GetCurrentDialog() is DemoEndPopup); i++) Run("key Enter", "frames 30");
            var popup = Assert.IsType<DemoEndPopup>(DialogManager.Instance.GetCurrentDialog());
            Assert.True(story.LastRunCompletedAll);
            Assert.False(popup.transform.Find("Panel/steamButton").GetComponent<Button>().interactable);

            // The popup takes clicks once it has flown in.
            Run("frames 30", "click continueButton", "frames 120");
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
        }
    }
#else
    /// <summary>The ordinary build: what the demo locks opens.</summary>
    public class OrdinaryBuildTests : BuildVariantScene
    {
        // Credits and the level editor open from the menu in CreditsHelpTests and LevelEditorTests.
        public static TheoryData<string> PlayEntries => new TheoryData<string>(PlayEntriesLockedInTheDemo);

        [Theory]
        [MemberData(nameof(PlayEntries))]
        public void ThePlayEntriesTheDemoLocksStartTheirGame(string entry)
        {
            Run("key Space", "frames 200");
            // No demo popup before the statistics question, no DEMO by the version.
            Assert.Contains(ConsentTitle, Texts);
            Assert.Contains("v1.0", Texts);
            Run("click buttonNo", "frames 30", "click playButton", "frames 30", "click " + entry, "frames 60");
            Assert.Equal(BaseScreen.Type.GAME, ScreenManager.Instance.GetCurrentScreen().type);
            Assert.Equal(entry == "neverEndingButton", StoryModeManager.Instance.IsActive);
        }
    }
#endif
}
