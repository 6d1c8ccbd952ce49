using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelvaRex;
using MelvaRex.Screen;
using Player;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The way from the main menu into a match, and a player's hands on it, typed as the player's commands.</summary>
    public abstract class GameScreenScene : PlayerScene
    {
        protected static NumberMatrixGame Game => UnityEngine.Object.FindObjectOfType<NumberMatrixGame>();

        protected static StoryModeManager Story => StoryModeManager.Instance;

        protected static void StepUntil(Func<bool> condition, int frames = 30000)
        {
            for (int i = 0; i < frames && !condition(); i++) EngineHost.Step();
            Assert.True(condition(), "timed out; last log: " + string.Join("\n", EngineHost.Log.TakeLast(8).Select(l => l.message)));
        }

        protected static bool Settled(BaseScreen.Type type) => Current == type && !ScreenManager.Instance.IsTransitioning;

        /// <summary>The main menu of a first start, the statistics question answered.</summary>
        protected void ToMainMenu()
        {
            // A fixed seed from the start: the same boards and CPU choices on every run.
            UnityEngine.Random.InitState(7);
            Restart();
            Run("key Space");
            StepUntil(() => Settled(BaseScreen.Type.MAIN_MENU));
            Run("frames 120", "click buttonNo", "frames 30");
        }

        protected static bool DialogueUp => GameObject.Find("dialogueModalRoot") != null;

        protected bool PlayerToMove => Game != null && !Game.IsGameOver && Game.Phase == NumberMatrixGame.TurnPhase.Selecting
                                     && Game.StartIsPlayer && !DialogueUp && !Game.replayMode;

        /// <summary>
        /// Plays as a player until the condition holds: Enter through the opponent's lines, a key at
        /// "press any key", and on the player's turn the cursor walked with the arrows to the cell
        /// worth most after the CPU's best answer, then Enter.
        /// </summary>
        protected void PlayUntil(Func<bool> done, int frames = 40000)
        {
            for (int i = 0; i < frames && !done(); i++)
            {
                if (DialogueUp && i % 10 == 0) Run("key Enter");
                else if (Game != null && Game.pressAnyKeyText.gameObject.activeInHierarchy && i % 10 == 9) Run("key Space");
                else if (PlayerToMove) Move();
                else EngineHost.Step();
            }
            Assert.True(done(), "timed out; last log: " + string.Join("\n", EngineHost.Log.TakeLast(8).Select(l => l.message)));
        }

        private void Move()
        {
            NumberMatrixGame game = Game;
            bool horizontal = game.StartPlayerHorizontal;
            var line = Line(horizontal, game.StartRow, game.StartColumn);
            var best = line.OrderByDescending(c => game.GetCellValue(c.r, c.c)
                - Line(!horizontal, c.r, c.c).Where(o => o != c).Select(o => game.GetCellValue(o.r, o.c)).DefaultIfEmpty(0).Max()).First();
            // The turn is seen before a key is pressed.
            EngineHost.Step();
            for (int i = 0; i < 20 && (game.CursorRow, game.CursorColumn) != best; i++) Run(horizontal ? "key RightArrow" : "key DownArrow");
            Assert.Equal(best, (game.CursorRow, game.CursorColumn));
            Run("key Enter");
        }

        /// <summary>The free cells of the row (or column) through a cell.</summary>
        private static List<(int r, int c)> Line(bool horizontal, int row, int column)
        {
            NumberMatrixGame game = Game;
            return Enumerable.Range(0, horizontal ? game.columns : game.rows)
                .Select(i => horizontal ? (row, i) : (i, column))
                .Where(c => !game.IsCellTaken(c.Item1, c.Item2)).ToList();
        }
    }

    /// <summary>Playing from the main menu: the Game screen, its pause menu, the hi-score entry and the Hi-score screen.</summary>
    public class GameScreenTests : GameScreenScene
    {
        [Fact]
        public void PlayerVsCpuFromTheMenuEndsWithItsResultAndAKeyDealsTheNextMatch()
        {
            ToMainMenu();
            Run("click playButton", "frames 30", "click playerVsCpuButton");
            StepUntil(() => Settled(BaseScreen.Type.GAME) && Game != null);
            var moves = new List<bool>();
            Game.OnTurnCompleted += (r, c, byPlayer) => moves.Add(byPlayer);
            PlayUntil(() => Game.pressAnyKeyText.gameObject.activeInHierarchy);
            Assert.Contains(true, moves);
            Assert.Contains(false, moves);
            LocalizationManager loc = LocalizationManager.Instance;
            string result = Game.PlayerScore > Game.CpuScore ? loc.Get("game.player_wins")
                : Game.PlayerScore < Game.CpuScore ? loc.Get("game.cpu_wins", ("name", "CPU")) : loc.Get("game.no_one_wins");
            Assert.Contains(result, Texts);

            int dealt = 0;
            Game.OnNewGameStarted += () => dealt++;
            // A press in the two frames after the prompt shows is not taken for "continue".
            Run("frames 5", "key Space");
            StepUntil(() => dealt == 1);
            Assert.False(Game.IsGameOver);
            Assert.Equal(BaseScreen.Type.GAME, Current);
        }

        [Fact]
        public void StoryNewGameInSlotOnePlaysLevelOneAndAWinLeadsToLevelTwo()
        {
            ToMainMenu();
            Run("click playButton", "frames 30", "click storyButton", "frames 30", "click storyNewGameButton", "frames 30", "click Slot1");
            StepUntil(() => Settled(BaseScreen.Type.GAME) && Game != null && DialogueUp);
            Assert.Contains("Goo goo! Let's play numbers!", Texts);
            Assert.Contains("Level 1/3", Game.cpuText.text);
            bool? won = null;
            Game.OnGameEnded += w => won = w;

            PlayUntil(() => Story.CurrentLevelIndex == 1 && DialogueUp);
            Assert.True(won);
            Assert.Equal("Level 2", Story.CurrentLevel.levelName);
            Assert.Equal(1, SaveSlots.Load(1).storyLevelIndex);
            Assert.Contains("Meow. These numbers are mine.", Texts);
            Assert.Contains("Level 2/3", Game.cpuText.text);
        }

        [Fact]
        public void PauseFreezesTheMatchResumeGoesOnAndExitReturnsToTheMainMenu()
        {
            ToMainMenu();
            Run("click playButton", "frames 30", "click playerVsCpuButton");
            PlayUntil(() => PlayerToMove);

            Run("key Escape", "frames 10");
            Assert.True(GameClock.Paused);
            Assert.Contains("Exit to menu", Texts);
            Run("click pauseResumeButton", "frames 10");
            Assert.False(GameClock.Paused);
            Assert.DoesNotContain("Exit to menu", Texts);

            Run("key Escape", "frames 10", "click pauseExitButton", "frames 30");
            Assert.Contains(LocalizationManager.Instance.Get("game.pause_leave_confirm"), Texts);
            Run("click button");
            StepUntil(() => Settled(BaseScreen.Type.MAIN_MENU));
            Assert.False(GameClock.Paused);
            Run("frames 60");
            Assert.Contains("Hi-scores", Texts);
        }

        [Fact]
        public void AQualifyingTotalIsSignedOnTheOnScreenKeyboardAndListedOnTheHiScoreScreen()
        {
            ToMainMenu();
            Run("click playButton", "frames 30", "click neverEndingButton");
            StepUntil(() => Settled(BaseScreen.Type.GAME) && Game != null);
            PlayUntil(() => GameObject.Find("hiScoreEntryPanel") != null);
            int total = Story.LastRunTotalScore;
            Assert.True(total > 0);
            Run("frames 60");
            Assert.Contains("Your score: " + total, Texts);

            // An empty name is no signature: OK does nothing.
            Run("click hiScoreEntryConfirmButton", "frames 30");
            Assert.NotNull(GameObject.Find("hiScoreEntryPanel"));

            // The pad's confirm on the name field opens the on-screen keyboard.
            var pad = EngineHost.ConnectGamepad();
            EngineHost.PressButton(pad.buttonSouth);
            EngineHost.Step();
            EngineHost.ReleaseButton(pad.buttonSouth);
            Run("frames 5");
            Assert.NotNull(GameObject.Find("Key_A"));
            Run("click Key_A", "click Key_N", "click Key_N", "click Key_Done", "frames 5");
            Assert.Null(GameObject.Find("Key_A"));
            // A second confirm while the panel flies out (a menu cursor's confirm calls the button
            // past the panel's switched-off input) saves nothing more.
            Run("click hiScoreEntryConfirmButton");
            GameObject.Find("hiScoreEntryConfirmButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            StepUntil(() => Settled(BaseScreen.Type.MAIN_MENU));

            Run("frames 60", "click hiScoreButton");
            StepUntil(() => Settled(BaseScreen.Type.HISCORE));
            Run("key E", "frames 5");
            Assert.Contains("NEVER ENDING  2 / 2", Texts);
            Assert.Equal(new[] { "1.", "ANN", total.ToString() }, Texts.SkipWhile(t => t != "1.").Take(3));
            Assert.Single(Texts, t => t == "ANN");
            Run("key Escape");
            StepUntil(() => Settled(BaseScreen.Type.MAIN_MENU));
        }
    }
}
