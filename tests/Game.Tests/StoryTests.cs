/*
 * Tests for story runs: sequential and Never Ending progress, replays written at a run's end,
 * teleport bonus excursions, replay retention and the hi-score table. Each test replaces the
 * story's level list with small duel levels, starts a run as the menu and game screen do, and
 * plays each level to a chosen outcome. Continue gets past the prompts between games by listening
 * for the game's events. The StoryModeManager and PersistenceManager instances, save slots and
 * files under DataPath carry the state the checks read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelvaRex;
using MelvaRex.Replay;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class StoryTests : MatchScene
    {
        /// <summary>
        /// Chooses which cells PlayLevel takes.
        /// </summary>
        enum Outcome { Win, Draw, Loss }

        /// <summary>
        /// Read anew on each use, so it is always the current instance.
        /// </summary>
        static StoryModeManager Story => StoryModeManager.Instance;

        /// <summary>
        /// A 2x3 duel whose result the player decides: the CPU always has one cell to take.
        /// Win 5:3, draw 4:4, loss 3:5.
        /// </summary>
        static LevelData Duel(string name, NumberMatrixGame.Difficulty difficulty, string opponent = "Baby")
        {
            LevelData level = Level(2, "1 2 1  1 1 2", difficulty);
            // Both name fields are set, so CurrentLevel and replay entries report the same name.
            level.name = level.levelName = name;
            level.opponent = Resources.Load<CpuOpponent>("Game/Opponents/" + opponent);
            return level;
        }

        /// <summary>What the menu and the game screen do to start a run.</summary>
        void Begin(StoryModeManager.Mode mode)
        {
            // Order of a run's start: the run is chosen, the game prepared from it, a new game
            // started, then the board shown and play resumed.
            Story.StartStory(mode);
            Story.PrepareGame(Game);
            Game.NewGame();
            Game.SetBoardVisible(true);
            Game.ResumeFromPause();
        }

        /// <summary>Plays the level to the result, then presses a key at "press any key".</summary>
        void PlayLevel(Outcome outcome)
        {
            // A draw takes (0,1) then (1,0); otherwise (0,0) then (1,2) for a win or (1,1) for a
            // loss.
            if (outcome == Outcome.Draw) { Take(0, 1); Take(1, 0); }
            else { Take(0, 0); Take(1, outcome == Outcome.Win ? 2 : 1); }
            StepUntil(() => Game.IsGameOver);
            Continue();
        }

        /// <summary>Presses a key at each prompt (an ultimate handed over, "press any key") until the next game or the run's end.</summary>
        void Continue()
        {
            // One handler serves both events, so the loop stops at the next game or at the run's
            // end, whichever comes first.
            bool next = false;
            Action started = () => next = true;
            Game.OnNewGameStarted += started;
            Game.OnStoryRunFinished += started;
            while (!next)
            {
                // The flag is checked first, so no key is pressed once the next game or the run's
                // end has come.
                StepUntil(() => next || Prompt);
                if (next) break;
                // A press in the two frames after a prompt shows is not taken for "continue".
                EngineHost.Step(2);
                Tap(Key.Space);
                // Waits for the prompt to go away, so one prompt is not pressed twice.
                StepUntil(() => next || !Prompt);
            }
            // Removed so this call's handler does not stay on the game after it returns.
            Game.OnNewGameStarted -= started;
            Game.OnStoryRunFinished -= started;
            // The game screen's intro ends and play begins.
            if (!Story.JustEndedStoryRun)
            {
                Game.SetBoardVisible(true);
                Game.ResumeFromPause();
            }
        }

        /// <summary>
        /// True while "press any key" is shown, or while an ultimate-unlock text exists and is
        /// fully opaque; the pattern also covers Find returning null.
        /// </summary>
        bool Prompt => Game.pressAnyKeyText.gameObject.activeSelf
            || Game.board.root.Find("UltimateUnlockText") is Transform unlock && unlock.GetComponent<TMPro.TMP_Text>().color.a >= 1f;

        /// <summary>
        /// Reads the replay under the file name the manager holds for the last run.
        /// </summary>
        static ReplayData LastReplay() => ReplayManager.Instance.LoadReplay(Story.LastRunReplayFileName);

        [Fact]
        public void SequentialRunAdvancesOnAWinReplaysADrawAndEndsAfterTheLastLevel()
        {
            Story.levels = new List<LevelData>
            {
                Duel("A", NumberMatrixGame.Difficulty.HARD), Duel("B", NumberMatrixGame.Difficulty.NORMAL),
                Duel("C", NumberMatrixGame.Difficulty.EASY, "AngryBaby"),
            };
            // Progress is saved into slot 2, the slot started here.
            PersistenceManager.Instance.StartNewGameInSlot(2);
            Begin(StoryModeManager.Mode.Sequential);

            PlayLevel(Outcome.Win);
            // A win advances to B and saves index 1; the draw after it replays B and leaves the
            // index at 1.
            Assert.Equal(("B", 1), (Story.CurrentLevel.levelName, SaveSlots.Load(2).storyLevelIndex));
            PlayLevel(Outcome.Draw);
            Assert.Equal(("B", 1), (Story.CurrentLevel.levelName, SaveSlots.Load(2).storyLevelIndex));
            PlayLevel(Outcome.Win);
            Assert.Equal(("C", 2), (Story.CurrentLevel.levelName, SaveSlots.Load(2).storyLevelIndex));
            PlayLevel(Outcome.Win);

            Assert.False(Story.IsActive);
            Assert.True(Story.LastRunCompletedAll);
            // The last opponent hands the player its ultimate.
            Assert.True(PersistenceManager.Instance.PlayerHasInventoryItem("ultimate"));
            ReplayData replay = LastReplay();
            // There is one entry for each level played, so the replayed B shows up twice.
            Assert.Equal(new[] { "A", "B", "B", "C" }, replay.levelEntries.Select(e => e.levelName));
            Assert.Equal(new[] { (5, 3), (4, 4), (5, 3), (5, 3) }, replay.levelEntries.Select(e => (e.finalPlayerScore, e.finalCpuScore)));
            Assert.All(replay.levelEntries, e => Assert.Equal(6, e.events.Count));
            // Each win counts its lead times the difficulty: 2*3 + 2*2 + 2*1.
            Assert.Equal(12, replay.finalTotalScore);
            // The run's total and the game's running total agree with the replay.
            Assert.Equal((12, 12), (Story.LastRunTotalScore, NumberMatrixGame.RunningTotalScore));
            Assert.True(replay.completedAllLevels);
        }

        [Fact]
        public void RunsEndAtTheFirstLossSequentialAndNeverEnding()
        {
            Story.levels = new List<LevelData> { Duel("A", NumberMatrixGame.Difficulty.HARD), Duel("B", NumberMatrixGame.Difficulty.EASY) };
            var ended = new List<(int total, bool all)>();
            // Records each end-of-run event with its total and whether every level was completed.
            Story.OnStoryRunEnded += (total, all) => ended.Add((total, all));
            PersistenceManager.Instance.StartNewGameInSlot(1);
            Begin(StoryModeManager.Mode.Sequential);
            PlayLevel(Outcome.Loss);
            Assert.False(Story.IsActive);
            // A loss on the first level ends the run with total 0 and not completed, and saved
            // progress stays 0.
            Assert.Equal((0, false), ended.Single());
            Assert.Equal(0, SaveSlots.Load(1).storyLevelIndex);
            ReplayData replay = LastReplay();
            Assert.Equal(("Story", 1, false), (replay.modeName, replay.levelEntries.Count, replay.levelEntries[0].playerWon));

            // Never Ending draws its levels from the story's list until the player loses.
            Begin(StoryModeManager.Mode.NeverEnding);
            PlayLevel(Outcome.Win);
            PlayLevel(Outcome.Win);
            Assert.True(Story.IsActive);
            PlayLevel(Outcome.Loss);
            Assert.False(Story.IsActive);
            // In Never Ending the index counts the levels played: the lost third level is at 2,
            // past the end of the two-level list.
            Assert.Equal(2, Story.CurrentLevelIndex);
            replay = LastReplay();
            Assert.Equal("Never Ending Story", replay.modeName);
            Assert.Equal(new[] { true, true, false }, replay.levelEntries.Select(e => e.playerWon));
            Assert.All(replay.levelEntries, e => Assert.Contains(e.levelName, new[] { "A", "B" }));
            // Never Ending's wins leave the story's saved progress as it was.
            Assert.Equal(0, SaveSlots.Load(1).storyLevelIndex);
            // The last end event carries the replay's total, which is the sum of each entry's
            // contribution.
            Assert.Equal((replay.finalTotalScore, false), ended.Last());
            Assert.Equal(replay.levelEntries.Sum(e => e.TotalContribution()), replay.finalTotalScore);
        }

        [Fact]
        public void TeleportTakenByThePlayerPlaysItsBonusLevelAndReturnsToTheLevelItLeft()
        {
            // The shipped Level 2's portal leads to Bonus 1.
            string portal = Story.levels[1].explicitCells.Single(c => c.type == LevelData.CellType.Bonus && c.bonusTypeIndex == LevelData.TeleportBonusTypeIndex).bonusLevelGuid;
            LevelData teleport = Duel("T", NumberMatrixGame.Difficulty.NORMAL);
            // T's first cell becomes a teleport leading to that bonus level.
            teleport.explicitCells[0] = new LevelData.CellDef { type = LevelData.CellType.Bonus, bonusTypeIndex = LevelData.TeleportBonusTypeIndex, bonusLevelGuid = portal };
            Story.levels = new List<LevelData> { Duel("A", NumberMatrixGame.Difficulty.HARD), teleport };
            Begin(StoryModeManager.Mode.Sequential);
            PlayLevel(Outcome.Win);

            // The game screen's part as the portal is taken: it notes where the level was and opens the bonus level.
            NumberMatrixGame.GameStateSnapshot left = null;
            LevelData bonus = null;
            // The handler notes the excursion, captures the board as left, and resolves the bonus
            // level from the GUID.
            Game.OnTeleportTakenByPlayer += guid =>
            {
                Game.bonusExcursionActive = true;
                left = Game.CaptureStateSnapshot();
                bonus = Story.ResolveBonusLevel(guid);
            };
            Take(0, 0);
            // Taking (0,0) steps on the teleport, and the handler runs.
            StepUntil(() => left != null);
            Assert.Equal("Bonus 1", bonus.levelName);
            EngineHost.Step(300);
            // After 300 frames the game still holds in Resolving and does not move on while the
            // excursion is being set up.
            Assert.Equal(NumberMatrixGame.TurnPhase.Resolving, Game.Phase);

            // The override and the level are set before NewGame; the score display offset is the
            // player's score when the level was left.
            Story.SetActiveLevelOverride(bonus);
            bonus.ApplyTo(Game);
            Game.InjectBonusScoreDisplayOffset(left.playerScore);
            Game.NewGame();
            Game.BeginBonusLevel();
            Game.SetBoardVisible(true);
            Game.ResumeFromPause();
            Assert.Equal(LevelData.DiamondBonusTypeIndex, Game.GetBonusType(1, 1));
            // One move of the player's, and the bonus level is over.
            Take(1, 1);
            StepUntil(() => Game.IsGameOver);
            int bonusScore = Game.PlayerScore;
            // The single move on (1,1), a diamond cell, scores exactly the diamond bonus.
            Assert.Equal(Game.diamondBonusScore, bonusScore);

            // Back to the level, as it was left, with the bonus added.
            Game.bonusLevelMode = false;
            Story.SetActiveLevelOverride(null);
            teleport.ApplyTo(Game);
            Game.PrepareRestoreFromSnapshot(left);
            Game.NewGame();
            left.playerScore += bonusScore;
            Game.ApplySnapshotScoresAndTurn(left);
            Game.bonusExcursionActive = false;
            Game.SetBoardVisible(true);
            Game.ResumeFromPause();
            NumberMatrixGame.GameStateSnapshot back = Game.CaptureStateSnapshot();
            Assert.Equal(left.values.Cast<int>(), back.values.Cast<int>());
            Assert.Equal(left.taken.Cast<bool>(), back.taken.Cast<bool>());
            // The cells match the snapshot, the player holds just the bonus, the CPU 0, and the
            // turn does not start with the player.
            Assert.Equal((bonusScore, 0, false), (Game.PlayerScore, Game.CpuScore, Game.StartIsPlayer));

            Take(1, 2);
            StepUntil(() => Game.IsGameOver);
            Assert.Equal((66 + 2 + 2, 1 + 1 + 1), (Game.PlayerScore, Game.CpuScore));
            Continue();

            ReplayData replay = LastReplay();
            Assert.Equal(new[] { ReplaySegment.Level, ReplaySegment.Level, ReplaySegment.BonusExcursion, ReplaySegment.LevelContinuation },
                replay.levelEntries.Select(e => e.segment));
            Assert.Equal(new[] { "A", "T", "Bonus 1", "T" }, replay.levelEntries.Select(e => e.levelName));
            // Only the Level segments count as levels; the continuation carries the level's result.
            Assert.Equal(2, replay.CountedLevelCount());
            // The excursion and continuation share the number of the level they came from.
            Assert.Equal(new[] { 1, 2, 2, 2 }, Enumerable.Range(0, 4).Select(replay.CountedLevelNumberAt));
            // A scores 2 lead × 3 = 6; T's continuation scores (70 − 3) × 2 = 134; together that
            // is 140.
            Assert.Equal(new[] { 2 * 3, 0, 0, 67 * 2 }, replay.levelEntries.Select(e => e.TotalContribution()));
            Assert.Equal((140, 140), (replay.finalTotalScore, NumberMatrixGame.RunningTotalScore));
            ReplayLevelEntry excursion = replay.levelEntries[2];
            // Even a won excursion with a score contributes nothing.
            excursion.playerWon = true;
            excursion.finalPlayerScore = 50;
            Assert.Equal(0, excursion.TotalContribution());
        }

        [Fact]
        public void OnlyTheNewestThirtyReplaysAreKept()
        {
            string folder = Path.Combine(DataPath, "Replays");
            Directory.CreateDirectory(folder);
            // Thirty older replays fill the folder before one more is saved.
            for (int i = 0; i < 30; i++) File.WriteAllText(Path.Combine(folder, $"2020-01-01_00-00-{i:00}.json"), "{}");
            string saved = ReplayManager.Instance.SaveReplay(new ReplayData { formatVersion = ReplayData.CurrentFormatVersion, modeName = "Story" });
            List<string> files = ReplayManager.Instance.ListReplayFiles();
            // After the save the list still holds thirty, the new file first and the oldest
            // dropped.
            Assert.Equal(30, files.Count);
            Assert.Equal(saved, files[0]);
            Assert.DoesNotContain("2020-01-01_00-00-00.json", files);
            Assert.Equal("Story", ReplayManager.Instance.LoadReplay(saved).modeName);
        }

        [Fact]
        public void HiScoreTableKeepsTheTenBestSignedTotalsOfEachBoardOnDisk()
        {
            var board = HighScoreManager.Board.Story;
            HighScoreManager scores = HighScoreManager.Instance;
            // A fresh table holds TableSize placeholders, and a total of 0 does not qualify
            // against them.
            Assert.Equal(HighScoreManager.TableSize, scores.GetLocal(board).Count);
            Assert.All(scores.GetLocal(board), e => Assert.True(HighScoreManager.IsPlaceholder(e)));
            Assert.False(scores.WouldQualify(0, board));
            // Ten totals from 10 to 100 fill the table; names carry markup.
            for (int i = 1; i <= 10; i++) scores.AddStoryRunScore("<b>P" + i + "</b>", i * 10, board, "run" + i + ".json");
            // Full: a total equal to the lowest would rank below it.
            Assert.False(scores.WouldQualify(10, board));
            Assert.True(scores.WouldQualify(11, board));
            // The Never Ending board is separate, so 1 still qualifies there.
            Assert.True(scores.WouldQualify(1, HighScoreManager.Board.NeverEnding));
            scores.AddStoryRunScore("New", 50, board, "new.json");

            Restart();
            List<HighScoreManager.Entry> table = HighScoreManager.Instance.GetLocal(board);
            // After a restart the table is read from disk, highest first; the new 50 ranks below
            // the earlier 50 and the 10 falls off.
            Assert.Equal(new[] { 100, 90, 80, 70, 60, 50, 50, 40, 30, 20 }, table.Select(e => e.totalScore));
            // The name is stored without markup, while the signature keeps it.
            Assert.Equal(("P5", "New", "new.json"), (table[5].name, table[6].name, table[6].replayFile));
            Assert.Equal("<b>P10</b>", table[0].signature);
            Assert.All(HighScoreManager.Instance.GetLocal(HighScoreManager.Board.NeverEnding), e => Assert.True(HighScoreManager.IsPlaceholder(e)));
        }
    }
}
