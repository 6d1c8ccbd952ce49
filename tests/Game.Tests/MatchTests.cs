/*
 * Drives a NumberMatrixGame match frame by frame, with the menus switched off, and checks its
 * rules through the game's public state and events. MatchScene builds the game under a fresh
 * canvas after the base scene has loaded. It turns compact cell strings into LevelData, starts a
 * level the way the game screen does, and plays the human side by tapping arrow keys and Enter
 * while EngineHost advances frames. The tests subscribe to OnCellTaken, OnTurnCompleted and
 * OnGameEnded to record moves, then loop over the player's turns until the CPU has answered or the
 * game has ended. Game.StartRow and StartColumn act as the last taken cell, whose row or column
 * bounds the next pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>A NumberMatrixGame built as the scene holds it, under a canvas, and the player's hands on it.</summary>
    public abstract class MatchScene : PlayerScene
    {
        /// <summary>
        /// Built once per test instance, after the PlayerScene constructor has loaded the scene and
        /// set up its own data folder.
        /// </summary>
        protected readonly NumberMatrixGame Game;

        protected MatchScene()
        {
            // The start and screen objects are deactivated first, so their input handling does not
            // consume the arrow keys and Enter that Take sends.
            SetStartAside();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            // The match is parented to a canvas it can lay its cells out in. Without one, the
            // board's UI children would have no canvas to render under.
            Game = GameScene.BuildMatch(canvas.transform);
            // One frame lets the new objects run their first update before a test applies a level.
            EngineHost.Step();
        }

        /// <summary>A level as the level editor saves it: cells row by row ("5", "-3", "bomb", "empty" ...).</summary>
        protected static LevelData Level(int rows, string cells, NumberMatrixGame.Difficulty difficulty = NumberMatrixGame.Difficulty.BABY,
            bool playerStarts = true, bool playerHorizontal = true, int startRow = 0, int startColumn = 0)
        {
            var level = ScriptableObject.CreateInstance<LevelData>();
            // Runs of spaces and newlines are dropped, so the double spaces used to separate rows
            // in the tests carry no meaning.
            string[] parts = cells.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            level.rows = rows;
            // The column count comes from the cell count. With "5 -2 7 1  3 9 -4 2  6 0 8 -1" and
            // 3 rows, 12 cells give 4 columns.
            level.columns = parts.Length / rows;
            level.useExplicitGrid = true;
            level.explicitCells = parts.Select(Cell).ToList();
            level.difficulty = difficulty;
            level.whoStarts = playerStarts ? NumberMatrixGame.StartPlayer.Player : NumberMatrixGame.StartPlayer.CPU;
            level.axisAssignment = playerHorizontal ? NumberMatrixGame.AxisAssignment.PlayerHorizontal : NumberMatrixGame.AxisAssignment.PlayerVertical;
            level.startRow = startRow;
            level.startColumn = startColumn;
            return level;
        }

        /// <summary>
        /// Tries an integer first, so "-3" becomes a Number cell with value -3. Then it tries
        /// "empty". Anything else is a bonus name.
        /// </summary>
        static LevelData.CellDef Cell(string s)
        {
            if (int.TryParse(s, out int value)) return new LevelData.CellDef { type = LevelData.CellType.Number, value = value };
            if (s == "empty") return new LevelData.CellDef { type = LevelData.CellType.Empty };
            // Bonus names match case-insensitively once their spaces are removed, which is how
            // "kittypaws" is written. An unknown word gives index -1 from Array.FindIndex.
            int bonus = Array.FindIndex(LevelData.BonusTypeNames, n => n.Replace(" ", "").Equals(s, StringComparison.OrdinalIgnoreCase));
            return new LevelData.CellDef { type = LevelData.CellType.Bonus, bonusTypeIndex = bonus };
        }

        /// <summary>What the game screen does to start a level: apply it, deal the board, end the intro.</summary>
        protected void Play(LevelData level)
        {
            level.ApplyTo(Game);
            // The level must be applied before NewGame, which deals the board from it.
            // ResumeFromPause comes last so that turns only start once the board is visible.
            Game.NewGame();
            Game.SetBoardVisible(true);
            Game.ResumeFromPause();
        }

        protected void StepUntil(Func<bool> condition, float seconds = 120f)
        {
            // The time limit is turned into a frame count at the host's fixed frame length.
            int frames = (int)(seconds / EngineHost.FrameSeconds);
            // The condition is checked before each step, so a condition that already holds costs
            // no frame.
            for (int i = 0; i < frames && !condition(); i++) EngineHost.Step();
            // On a timeout the last eight engine log messages go into the failure message.
            Assert.True(condition(), "timed out; last log: " + string.Join("\n", EngineHost.Log.TakeLast(8).Select(l => l.message)));
        }

        /// <summary>
        /// The player may pick only while the game is running, the phase is Selecting and the side
        /// to move is the player.
        /// </summary>
        protected bool PlayerToSelect => !Game.IsGameOver && Game.Phase == NumberMatrixGame.TurnPhase.Selecting && Game.StartIsPlayer;

        /// <summary>
        /// The key stays down for one full frame and is released on the next, so the input system
        /// sees one press and one release.
        /// </summary>
        protected static void Tap(Key key)
        {
            EngineHost.PressKey(key);
            EngineHost.Step();
            EngineHost.ReleaseKey(key);
            EngineHost.Step();
        }

        /// <summary>The player walks the cursor to the cell with the arrow keys and confirms it.</summary>
        protected void Take(int row, int column)
        {
            StepUntil(() => PlayerToSelect);
            // The turn is seen before a key is pressed (on that frame the cursor snaps to the mouse).
            EngineHost.Step();
            // The cursor only moves forward along the player's axis: right along a row or down a
            // column. The target must therefore lie ahead of the cursor within 20 taps, or the
            // assertion below fails.
            Key next = Game.StartPlayerHorizontal ? Key.RightArrow : Key.DownArrow;
            for (int i = 0; i < 20 && (Game.CursorRow != row || Game.CursorColumn != column); i++) Tap(next);
            Assert.Equal((row, column), (Game.CursorRow, Game.CursorColumn));
            Tap(Key.Enter);
        }

        /// <summary>The free cells of the line the side to move picks from.</summary>
        protected List<(int row, int column)> Line(bool player)
        {
            // The player's axis is StartPlayerHorizontal and the CPU's is the other one. Comparing
            // the two booleans chooses the line for either side.
            bool horizontal = player == Game.StartPlayerHorizontal;
            var cells = new List<(int, int)>();
            for (int i = 0; i < (horizontal ? Game.columns : Game.rows); i++)
            {
                // Along a row, r stays at StartRow and the column varies. Along a column, c stays
                // at StartColumn and the row varies.
                int r = horizontal ? Game.StartRow : i, c = horizontal ? i : Game.StartColumn;
                if (!Game.IsCellTaken(r, c)) cells.Add((r, c));
            }
            return cells;
        }
    }

    public class MatchTests : MatchScene
    {
        [Fact]
        public void MatchIsPlayedToItsEndAlongTheLinesOfTheLastTakenCell()
        {
            // A 3 by 4 board at NORMAL, where the player moves first along row 0.
            Play(Level(3, "5 -2 7 1  3 9 -4 2  6 0 8 -1", NumberMatrixGame.Difficulty.NORMAL));
            var moves = new List<(int row, int column, bool player, int value)>();
            bool? ended = null;
            // The ended flag stays null until the event fires, so a match that never reports its
            // end fails the final comparison.
            Game.OnGameEnded += won => ended = won;
            (int row, int column) last = (Game.StartRow, Game.StartColumn);
            int player = 0, cpu = 0;
            Game.OnTurnCompleted += (r, c, byPlayer) =>
            {
                bool horizontal = byPlayer == Game.StartPlayerHorizontal;
                Assert.True(horizontal ? r == last.row : c == last.column);
                last = (r, c);
                // This relies on OnCellTaken having already added this move to moves, so
                // moves.Last() is the cell just completed.
                if (byPlayer) player += moves.Last().value; else cpu += moves.Last().value;
                Assert.Equal((player, cpu), (Game.PlayerScore, Game.CpuScore));
            };
            // Whose turn it is gets read when the cell is taken, which is before the turn passes.
            Game.OnCellTaken += (r, c) => moves.Add((r, c, Game.StartIsPlayer, Game.GetCellValue(r, c)));

            while (!Game.IsGameOver)
            {
                StepUntil(() => PlayerToSelect || Game.IsGameOver);
                if (Game.IsGameOver) break;
                // The player greedily takes the highest value in its line.
                var best = Line(true).OrderByDescending(c => Game.GetCellValue(c.row, c.column)).First();
                Take(best.row, best.column);
                StepUntil(() => !PlayerToSelect);
            }
            Assert.True(moves.Count >= 3);
            // The game must end only when the side to move has no free cell left in its line.
            Assert.Empty(Line(Game.StartIsPlayer));
            // True means the player won. A tie has to report false, which DrawIsADraw checks
            // separately.
            Assert.Equal(Game.PlayerScore > Game.CpuScore, ended);
        }

        [Fact]
        public void DrawIsADraw()
        {
            Play(Level(2, "1 1  1 1"));
            bool? won = null;
            Game.OnGameEnded += w => won = w;
            Take(0, 0);
            StepUntil(() => Game.IsGameOver);
            // Each side takes two cells worth 1: the player takes (0,0) and the rest follows along
            // the lines. That gives 2 to 2.
            Assert.Equal((2, 2), (Game.PlayerScore, Game.CpuScore));
            Assert.False(won);
            // The end text is filled in a few frames after IsGameOver turns true, so this waits
            // for it.
            StepUntil(() => Game.gameOverText.text != "");
            Assert.Equal(MelvaRex.LocalizationManager.Instance.Get("game.no_one_wins"), Game.gameOverText.text);
        }

        /// <summary>Steps until the move has been resolved: the other side is to move, or the game is over.</summary>
        void Settle(bool playerKeepsTurn = false) =>
            StepUntil(() => Game.IsGameOver || Game.Phase == NumberMatrixGame.TurnPhase.Selecting && Game.StartIsPlayer == playerKeepsTurn);

        [Fact]
        public void SwapDiamondAndFinishAsTheirCodeSays()
        {
            // Swap: no points, the mover keeps the turn and both axes turn.
            Play(Level(3, "swap 1 2  3 4 5  6 7 8"));
            Take(0, 0);
            Settle(playerKeepsTurn: true);
            Assert.False(Game.StartPlayerHorizontal);
            Assert.Equal(0, Game.PlayerScore);
            // After the swap the player moves vertically, so from (0,0) it walks down column 0 to
            // the 6 at (2,0).
            Take(2, 0);
            Settle();
            Assert.Equal(6, Game.PlayerScore);

            // Diamond: its own score, whatever the number under it.
            Play(Level(2, "diamond 1  2 3"));
            Take(0, 0);
            Settle();
            Assert.Equal(Game.diamondBonusScore, Game.PlayerScore);

            // Finish: the game ends at once, free cells or not.
            Play(Level(3, "finish 9 9  9 9 9  9 9 9"));
            Take(0, 0);
            Settle();
            Assert.True(Game.IsGameOver);
            Assert.Equal((0, 0), (Game.PlayerScore, Game.CpuScore));
            Assert.False(Game.IsCellTaken(0, 1));
        }

        [Fact]
        public void BombAndTntBlastsTakeTheirCrossForTheMoverAndChainOtherBombs()
        {
            // The bomb reaches one cell each way; the bomb it hits explodes in its turn.
            Play(Level(4, "bomb bomb 2 1  4 3 1 1  1 1 1 1  1 1 1 1"));
            // The first bomb reaches (1,0) = 4 and the bomb at (0,1). That bomb then reaches (0,2)
            // = 2 and (1,1) = 3, so the player scores 9 and the CPU 0.
            Take(0, 0);
            Settle();
            Assert.Equal((4 + 3 + 2, 0), (Game.PlayerScore, Game.CpuScore));
            foreach (var (r, c) in new[] { (0, 0), (0, 1), (0, 2), (1, 0), (1, 1) }) Assert.True(Game.IsCellTaken(r, c));
            foreach (var (r, c) in new[] { (0, 3), (1, 2), (2, 0), (2, 1) }) Assert.False(Game.IsCellTaken(r, c));

            // TNT reaches across the board and passes over taken cells.
            Play(Level(4, "tnt 2 empty 3  4 1 1 1  1 1 1 1  5 1 1 1"));
            Take(0, 0);
            Settle();
            // Row 0 gives 2 + 0 (empty) + 3 and column 0 gives 4 + 1 + 5, which is 15. The cell at
            // (1,1), outside the cross, stays free.
            Assert.Equal(2 + 3 + 4 + 1 + 5, Game.PlayerScore);
            Assert.False(Game.IsCellTaken(1, 1));
            // The CPU's column is gone with it: the game is over.
            Assert.True(Game.IsGameOver);
        }

        [Fact]
        public void LightningConvertAndKittyPawsChangeTheFreeCells()
        {
            // Lightning turns three to five negatives positive.
            Play(Level(3, "lightning 1 1 1  -2 -3 -4 -5  -6 1 1 1"));
            Take(0, 0);
            Settle();
            int[] column = { -2, -3, -4, -5, -6 };
            // Row 1 is -2..-5 and (2,0) is -6: the five negatives on this 3 by 4 board.
            var after = new[] { (1, 0), (1, 1), (1, 2), (1, 3), (2, 0) }.Select(c => Game.GetCellValue(c.Item1, c.Item2)).ToArray();
            // Lightning changes only signs, never magnitudes.
            Assert.Equal(column.Select(Math.Abs), after.Select(Math.Abs));
            Assert.InRange(after.Count(v => v > 0), 3, 5);
            Assert.Equal(0, Game.PlayerScore);

            // Convert turns the sign of every free number, and of no bonus.
            Play(Level(2, "convert 2 -3 4  5 -6 7 diamond"));
            Take(0, 0);
            Settle();
            // Two rows of four cells: each free number flips sign, for example 2 to -2 and -6 to
            // 6. The convert cell itself is taken.
            Assert.Equal(new[] { -2, 3, -4, -5, 6, -7 },
                new[] { (0, 1), (0, 2), (0, 3), (1, 0), (1, 1), (1, 2) }.Select(c => Game.GetCellValue(c.Item1, c.Item2)));
            Assert.Equal(LevelData.DiamondBonusTypeIndex, Game.GetBonusType(1, 3));

            // Kitty Paws claim four to six free cells for nobody.
            Play(Level(3, "kittypaws 1 1  1 1 1  1 1 1"));
            Take(0, 0);
            Settle();
            // (0,0) is taken by the player, so 8 cells could still be free. Claiming four to six
            // leaves two to four.
            int free = Enumerable.Range(0, 9).Count(i => !Game.IsCellTaken(i / 3, i % 3));
            Assert.InRange(free, 8 - 6, 8 - 4);
            Assert.Equal((0, 0), (Game.PlayerScore, Game.CpuScore));
        }

        [Fact]
        public void TeleportTakenByThePlayerOpensItsBonusLevelTakenByTheCpuItOnlyCloses()
        {
            var opened = new List<string>();
            Game.OnTeleportTakenByPlayer += opened.Add;
            LevelData level = Level(2, "teleport 1  2 3");
            // The portal's target is set on the first cell, which is the one the player takes.
            level.explicitCells[0].bonusLevelGuid = "bonus-01";
            Play(level);
            Take(0, 0);
            Settle();
            Assert.Equal(new[] { "bonus-01" }, opened);
            Assert.Equal(0, Game.PlayerScore);

            // BABY takes the least worth: the portal, not the 5.
            var cpuMoves = new List<(int, int, int)>();
            // Subscribed only now, so the player's teleport move above is not recorded. Only CPU
            // turns are collected, each with the CPU score after it.
            Game.OnTurnCompleted += (r, c, byPlayer) => { if (!byPlayer) cpuMoves.Add((r, c, Game.CpuScore)); };
            // The same game gets a second level where the CPU, moving vertically in column 0,
            // chooses between 1 at (0,0) and the teleport at (1,0).
            Play(Level(2, "1 2  teleport 5", playerStarts: false, startColumn: 0));
            StepUntil(() => cpuMoves.Count > 0);
            Assert.Equal((1, 0, 0), cpuMoves[0]);
            // The list still holds only the first entry, so a CPU taking a teleport must not raise
            // OnTeleportTakenByPlayer.
            Assert.Single(opened);
        }

        [Theory]
        [InlineData(NumberMatrixGame.Difficulty.BABY)]
        [InlineData(NumberMatrixGame.Difficulty.EASY)]
        [InlineData(NumberMatrixGame.Difficulty.NORMAL)]
        [InlineData(NumberMatrixGame.Difficulty.HARD)]
        public void EachCpuDifficultyPicksOnlyFreeCellsOfItsLine(NumberMatrixGame.Difficulty difficulty)
        {
            // The CPU starts from (1,2), so its first pick must lie in column 2.
            Play(Level(4, "3 -1 7 2  -5 9 0 4  6 -2 8 1  -4 5 -3 10", difficulty, playerStarts: false, startRow: 1, startColumn: 2));
            (int row, int column) last = (Game.StartRow, Game.StartColumn);
            var taken = new HashSet<(int, int)>();
            int cpuMoves = 0;
            Game.OnTurnCompleted += (r, c, byPlayer) =>
            {
                // A cell reported twice fails here, whichever side took it.
                Assert.True(taken.Add((r, c)));
                if (!byPlayer)
                {
                    cpuMoves++;
                    // The CPU moves vertically, so each CPU cell shares a column with the previous
                    // taken cell.
                    Assert.Equal(last.column, c);
                }
                last = (r, c);
            };
            while (!Game.IsGameOver)
            {
                StepUntil(() => PlayerToSelect || Game.IsGameOver);
                if (Game.IsGameOver) break;
                // The player takes the first free cell of its row, without regard to value.
                var pick = Line(true).First();
                Take(pick.row, pick.column);
                StepUntil(() => !PlayerToSelect);
            }
            Assert.True(cpuMoves >= 2);
        }

        [Fact]
        public void HardTakesTheClearlyBestMoveAndBabyTheWorst()
        {
            var firstCpuMove = new List<(int, int)>();
            Game.OnTurnCompleted += (r, c, byPlayer) => { if (!byPlayer) firstCpuMove.Add((r, c)); };
            // One game instance and one subscription serve both levels. The list is cleared before
            // each run.
            foreach (var (difficulty, expected) in new[] { (NumberMatrixGame.Difficulty.HARD, (1, 0)), (NumberMatrixGame.Difficulty.BABY, (2, 0)) })
            {
                firstCpuMove.Clear();
                // Column 0 holds 1, 20 and -7. HARD must take the 20 at (1,0) and BABY the -7 at
                // (2,0).
                Play(Level(3, "1 0 0  20 0 0  -7 0 0", difficulty, playerStarts: false));
                StepUntil(() => firstCpuMove.Count > 0);
                Assert.Equal(expected, firstCpuMove[0]);
            }
        }

        [Fact]
        public void CpuUltimateWaitsOutItsCooldown()
        {
            var cpuTurns = new List<string>();
            Game.OnTurnCompleted += (r, c, byPlayer) => { if (!byPlayer) cpuTurns.Add("move"); };
            Game.OnUltimateTurnCompleted += byPlayer => { if (!byPlayer) cpuTurns.Add("ultimate"); };
            // The CPU starts and picks along column 0 of 1s, while the greedy player takes 9s, so
            // the CPU stays behind.
            LevelData level = Level(3, "1 9 9  1 9 9  1 9 9", NumberMatrixGame.Difficulty.HARD, playerStarts: false);
            level.ApplyTo(Game);
            // What the game screen sets from the opponent: two turns of cooldown, not used at once.
            Game.SetUltimateConfig(2, null, null, false, "BABY RAGE", "");
            Game.NewGame();
            // The cooldown label shows the configured 2 once NewGame has run, before any turn.
            Assert.Equal("2", Game.cpuUltimateCooldownText.text);
            Game.ResumeFromPause();
            while (cpuTurns.Count < 3)
            {
                StepUntil(() => PlayerToSelect || cpuTurns.Count >= 3);
                if (cpuTurns.Count >= 3) break;
                // The loop plays for the player until the CPU has recorded three turns, moves and
                // ultimates together.
                var pick = Line(true).OrderByDescending(c => Game.GetCellValue(c.row, c.column)).First();
                Take(pick.row, pick.column);
                StepUntil(() => !PlayerToSelect);
            }
            // Ready on its third turn, the CPU, behind, shuffles the board.
            Assert.Equal(new[] { "move", "move", "ultimate" }, cpuTurns);
            // After it is used, the ultimate's cooldown label goes back to 2.
            Assert.Equal("2", Game.cpuUltimateCooldownText.text);
        }

        [Fact]
        public void ExplicitGridOfALevelIsWhatTheBoardShows()
        {
            LevelData level = Resources.Load<LevelData>("Game/Levels/Story/Level02");
            Play(level);
            Assert.Equal((level.rows, level.columns), (Game.rows, Game.columns));
            // The board gets one child object per cell, including empty ones.
            Assert.Equal(level.rows * level.columns, Game.board.childCount);
            for (int i = 0; i < level.explicitCells.Count; i++)
            {
                // The explicit cells are stored row by row, so index i sits at row i / columns and
                // column i % columns.
                int r = i / level.columns, c = i % level.columns;
                LevelData.CellDef def = level.explicitCells[i];
                var cell = Game.board.Find($"Cell_{r}_{c}");
                var text = cell.Find("numberText").GetComponent<TMPro.TMP_Text>();
                var icon = cell.Find("bonusIconImage").GetComponent<UnityEngine.UI.Image>();
                // A bonus cell holds the level's bonusCellValue and a malus cell holds the negated
                // penalty. An empty cell holds 0, and a number cell holds its own value.
                int value = def.type == LevelData.CellType.Bonus ? level.bonusCellValue
                    : def.type == LevelData.CellType.Malus ? -level.malusCellPenalty
                    : def.type == LevelData.CellType.Empty ? 0 : def.value;
                bool bonus = def.type == LevelData.CellType.Bonus;
                Assert.Equal(value, Game.GetCellValue(r, c));
                Assert.Equal(bonus ? def.bonusTypeIndex : -1, Game.GetBonusType(r, c));
                // Empty cells start out already taken, so neither side can pick them.
                Assert.Equal(def.type == LevelData.CellType.Empty, Game.IsCellTaken(r, c));
                Assert.Equal(bonus, icon.gameObject.activeSelf);
                if (bonus) Assert.Equal(Game.GetBonusIconFor(def.bonusTypeIndex), icon.sprite);
                // The number text is visible only on number and malus cells. Bonus cells show
                // their icon and empty cells show nothing.
                Assert.Equal(!bonus && def.type != LevelData.CellType.Empty, text.enabled && text.gameObject.activeSelf);
                // Only the magnitude is written into the text, so a cell holding -3 shows "3".
                if (text.enabled) Assert.Equal(Math.Abs(value).ToString(), text.text);
            }
        }
    }
}
