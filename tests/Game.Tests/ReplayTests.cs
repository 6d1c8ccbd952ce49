using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelvaRex.Replay;
using MelvaRex.Screen;
using Player;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Replays from the main menu: the Replay screen's list, playing a recorded story run with the HUD, deleting.</summary>
    public class ReplayTests : PlayerScene
    {
        private static NumberMatrixGame Game => UnityEngine.Object.FindObjectOfType<NumberMatrixGame>();

        private static ReplayPlayer Player => UnityEngine.Object.FindObjectOfType<ReplayPlayer>();

        private string ReplayFolder => Path.Combine(DataPath, "Replays");

        private static void StepUntil(Func<bool> condition, int frames = 30000)
        {
            for (int i = 0; i < frames && !condition(); i++) EngineHost.Step();
            Assert.True(condition(), "timed out; last log: " + string.Join("\n", EngineHost.Log.TakeLast(8).Select(l => l.message)));
        }

        private static bool Settled(BaseScreen.Type type) => Current == type && !ScreenManager.Instance.IsTransitioning;

        /// <summary>A start to the main menu (the statistics question answered on the first).</summary>
        private void ToMainMenu()
        {
            Restart();
            Run("key Space");
            StepUntil(() => Settled(BaseScreen.Type.MAIN_MENU));
            Run("frames 120");
            if (GameObject.Find("buttonNo") != null) Run("click buttonNo", "frames 30");
        }

        /// <summary>The Replay screen from the main menu, its rows slid in.</summary>
        private void ToReplays()
        {
            ToMainMenu();
            Run("click replayButton");
            StepUntil(() => Settled(BaseScreen.Type.REPLAY));
            Run("frames 60");
        }

        // One story run recorded for all the tests: its file and the moves and scores the live game showed.
        private static string recordedName;
        private static byte[] recordedFile;
        private static List<string> recordedLog;

        /// <summary>
        /// The moves and scores a game shows: every taken cell with the scores after it, and the
        /// final scores of every game that ends.
        /// </summary>
        private static List<string> Watch(NumberMatrixGame game)
        {
            var log = new List<string>();
            game.OnTurnCompleted += (r, c, byPlayer) => log.Add($"{(byPlayer ? "P" : "C")}{r},{c}={game.PlayerScore}:{game.CpuScore}");
            game.OnGameEnded += won => log.Add($"end {game.PlayerScore}:{game.CpuScore}");
            return log;
        }

        /// <summary>
        /// A seeded story run (level 1 won, level 2 with a Teleport detour to a bonus level), played
        /// as a player on the first call; later calls put its file back among the replays.
        /// </summary>
        private void RecordStoryRun()
        {
            if (recordedFile != null)
            {
                Directory.CreateDirectory(ReplayFolder);
                File.WriteAllBytes(Path.Combine(ReplayFolder, recordedName), recordedFile);
                return;
            }
            UnityEngine.Random.InitState(7);
            ToMainMenu();
            Run("click playButton", "frames 30", "click storyButton", "frames 30", "click storyNewGameButton", "frames 30", "click Slot1");
            StepUntil(() => Settled(BaseScreen.Type.GAME) && Game != null);
            List<string> log = Watch(Game);
            for (int i = 0; i < 100000 && StoryModeManager.Instance.LastRunReplayFileName == null; i++)
            {
                if (GameObject.Find("dialogueModalRoot") != null && i % 10 == 0) Run("key Enter");
                else if (Game.pressAnyKeyText.gameObject.activeInHierarchy && i % 10 == 9) Run("key Space");
                else if (!Game.IsGameOver && Game.Phase == NumberMatrixGame.TurnPhase.Selecting && Game.StartIsPlayer) Move(Game);
                else EngineHost.Step();
            }
            recordedName = StoryModeManager.Instance.LastRunReplayFileName;
            Assert.NotNull(recordedName);
            recordedFile = File.ReadAllBytes(Path.Combine(ReplayFolder, recordedName));
            recordedLog = log;
        }

        /// <summary>
        /// The cursor walked along the player's line to the Teleport, else to the cell worth most
        /// after the CPU's best answer, then Enter.
        /// </summary>
        private void Move(NumberMatrixGame game)
        {
            bool horizontal = game.StartPlayerHorizontal;
            List<(int r, int c)> Line(bool across, int row, int column) => Enumerable.Range(0, across ? game.columns : game.rows)
                .Select(i => across ? (row, i) : (i, column)).Where(c => !game.IsCellTaken(c.Item1, c.Item2)).ToList();
            var best = Line(horizontal, game.StartRow, game.StartColumn).OrderByDescending(c =>
                game.GetBonusType(c.r, c.c) == LevelData.TeleportBonusTypeIndex ? 1000 : game.GetCellValue(c.r, c.c)
                - Line(!horizontal, c.r, c.c).Where(o => o != c).Select(o => game.GetCellValue(o.r, o.c)).DefaultIfEmpty(0).Max()).First();
            EngineHost.Step();
            for (int i = 0; i < 20 && (game.CursorRow, game.CursorColumn) != best; i++) Run(horizontal ? "key RightArrow" : "key DownArrow");
            Run("key Enter");
        }

        /// <summary>Plays the list's first replay and waits until its first level is under way.</summary>
        private void PlayFirstRow()
        {
            Run("click Row0");
            StepUntil(() => Settled(BaseScreen.Type.GAME) && Player.IsPlaying && Game.Phase == NumberMatrixGame.TurnPhase.Selecting);
        }

        [Fact]
        public void ARecordedStoryRunIsListedAndPlaysBackWithTheSameMovesAndScoresThenTheListComesBack()
        {
            RecordStoryRun();
            ToReplays();
            ReplayData recorded = ReplayManager.Instance.LoadReplay(recordedName);
            // The Teleport detour: level 2 cut at the Teleport, the bonus level, level 2 resumed with the scores carried.
            Assert.Equal(new[] { ReplaySegment.Level, ReplaySegment.Level, ReplaySegment.BonusExcursion, ReplaySegment.LevelContinuation },
                recorded.levelEntries.Select(e => e.segment));
            int total = recorded.finalTotalScore;
            Assert.Equal(new[] { "STORY", "Baby +1", "LOST", total.ToString("N0"), "X" },
                Texts.SkipWhile(t => t != "SCORE").Skip(2).Take(5));

            PlayFirstRow();
            List<string> played = Watch(Game);
            Run("click Speed3");
            Assert.Equal(8f, GameClock.Speed);
            Assert.Contains("Speed: 8x", Texts);
            StepUntil(() => Settled(BaseScreen.Type.REPLAY));
            Assert.Equal(recordedLog, played);
            Assert.Equal(1f, GameClock.Speed);
            Run("frames 60");
            Assert.Contains("Baby +1", Texts);
        }

        [Fact]
        public void TheHudPausesTheClockJumpsBetweenLevelsAndTabHidesTheBar()
        {
            RecordStoryRun();
            ToReplays();
            PlayFirstRow();
            Assert.Contains("Level 1 / 2", Texts);

            Run("click Pause", "frames 120");
            Assert.True(GameClock.Paused);
            float paused = GameClock.Time;
            Run("frames 120");
            Assert.Equal(paused, GameClock.Time);
            Run("click Pause", "frames 5");
            Assert.False(GameClock.Paused);

            // Level 2 starts with the run's total as level 1 left it.
            Run("click Next", "frames 5");
            Assert.Equal(1, Player.CurrentLevelIndex);
            Assert.Contains(Texts, t => t.EndsWith("Level 2/3"));
            Assert.Contains("Level 2 / 2", Texts);
            Assert.Equal(ReplayManager.Instance.LoadReplay(recordedName).finalTotalScore, NumberMatrixGame.RunningTotalScore);
            Run("click Prev", "frames 5");
            Assert.Equal(0, Player.CurrentLevelIndex);
            Assert.Equal(0, NumberMatrixGame.RunningTotalScore);
            Run("click Last", "frames 5", "click First", "frames 5");
            Assert.Equal(0, Player.CurrentLevelIndex);

            Run("key Tab", "frames 30");
            Assert.DoesNotContain("|<", Texts);
            Assert.Contains("R", Texts);
            Run("key Tab", "frames 30");
            Assert.Contains("|<", Texts);
        }

        [Fact]
        public void DeleteRemovesTheFileAfterItsConfirmationAndTheEmptyListSaysSo()
        {
            ReplayManager.Instance.SaveReplay(new ReplayData
            {
                formatVersion = ReplayData.CurrentFormatVersion,
                levelEntries = { new ReplayLevelEntry { levelName = "Level 1", opponentName = "Baby" } },
            });
            ToReplays();
            Assert.Single(Directory.GetFiles(ReplayFolder));

            Run("click Delete", "frames 30");
            Run("click buttonNo", "frames 30");
            Assert.Single(Directory.GetFiles(ReplayFolder));
            Run("click Delete", "frames 30");
            Assert.Contains(Texts, t => t.StartsWith("Delete the replay from"));
            Run("click button", "frames 30");
            Assert.Empty(Directory.GetFiles(ReplayFolder));
            Assert.Contains("No replays yet.", Texts);
        }

        [Fact]
        public void AReplayOfAnOlderFormatIsListedAsOldAndDoesNotPlay()
        {
            ReplayManager.Instance.SaveReplay(new ReplayData
            {
                formatVersion = ReplayData.CurrentFormatVersion - 1,
                levelEntries = { new ReplayLevelEntry { levelName = "Level 1", opponentName = "Baby" } },
            });
            ToReplays();
            Assert.Contains(Texts, t => t.EndsWith("(old replay)"));
            Run("click Row0", "frames 60");
            Assert.Equal(BaseScreen.Type.REPLAY, Current);
        }
    }
}
