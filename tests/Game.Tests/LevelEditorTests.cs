/*
 * Drives the level editor from the main menu with clicks and keys, and reads the board back as the
 * text each cell shows. A painted number and bonus, an added row and an opponent choice must
 * survive save and Restart, and ExternalLevelStore must hold them. Undo and redo are checked by
 * keys and by buttons, including undoing Clear. Back with edits asks first: Cancel stays and No
 * leaves without writing the edits. Test must deal a match whose cell values follow the edited
 * level.
 */
using System.IO;
using System.Linq;
using MelvaRex.Screen;
using Player;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The level editor opened from the main menu, typed as the player's commands.</summary>
    public class LevelEditorTests : PlayerScene
    {
        /// <summary>
        /// The question that Back shows while edits are unsaved; the tests look for it among the
        /// visible texts.
        /// </summary>
        private const string SaveQuestion = "Save the changes to this level?";

        /// <summary>Past the splash (the statistics question answered on a first start) into the editor.</summary>
        private void OpenEditor() =>
            Run("key Space", "frames 200", "click buttonNo", "frames 30", "click levelEditorButton", "frames 60");

        /// <summary>The grid as its cells show it, row by row: the number or bonus name, "" where none shows.</summary>
        private static string[] Grid()
        {
            Transform grid = GameObject.Find("gridContainer").transform;
            // Children without a NumberMatrixCell are left out, so the array holds only grid
            // cells. A cell whose text object is inactive or whose text component is disabled
            // reads as "".
            return Enumerable.Range(0, grid.childCount).Select(grid.GetChild)
                .Where(cell => cell.GetComponent<NumberMatrixCell>() != null)
                .Select(cell => cell.Find("NumberText"))
                .Select(t => t.gameObject.activeInHierarchy && t.GetComponent<TMP_Text>().enabled ? t.GetComponent<TMP_Text>().text : "")
                .ToArray();
        }

        /// <summary>
        /// GameObject.Find returns null for a name it does not find, so this throws if the dropdown
        /// is absent.
        /// </summary>
        private static TMP_Dropdown Dropdown(string name) => GameObject.Find(name).GetComponent<TMP_Dropdown>();

        /// <summary>Paints the first number cells: the palette's 7 on the first, the Double bonus on the second.</summary>
        private void PaintSevenAndDouble() => Run("click NumberPaletteItem(Clone)#9", "click NumberMatrixCellEditor(Clone)#1",
            "click BonusPaletteItem(Clone)#1", "click NumberMatrixCellEditor(Clone)#2");

        [Fact]
        public void AnEditedLevelSavedComesBackAfterARestartWithTheSameGrid()
        {
            OpenEditor();
            PaintSevenAndDouble();
            // The added row takes the grid to 30 cells, saved as 6 rows of 5 columns. Skip(25)
            // checks that the last five cells, the new bottom row, show nothing.
            Run("click bottomPlusButton");
            // Option 1 is the second entry. Its caption is kept so it can be compared after the
            // restart and with the saved opponent's name in parentheses.
            Dropdown("opponentDropdown").value = 1;
            string opponent = Dropdown("opponentDropdown").captionText.text;
            string[] grid = Grid();
            Assert.Equal(30, grid.Length);
            Assert.Equal(new[] { "7", "Double" }, grid.Take(2));
            Assert.All(grid.Skip(25), cell => Assert.Equal("", cell));
            Run("click saveButton");

            // Restart and reopen: the grid and the opponent must match, and the store must hold
            // exactly one level.
            Restart();
            OpenEditor();
            Assert.Equal(grid, Grid());
            Assert.Equal(opponent, Dropdown("opponentDropdown").captionText.text);
            LevelData saved = Assert.Single(ExternalLevelStore.LoadAll());
            Assert.Equal((6, 5), (saved.rows, saved.columns));
            Assert.Equal((LevelData.CellType.Number, 7), (saved.explicitCells[0].type, saved.explicitCells[0].value));
            // The Double bonus is saved as bonus type index 0.
            Assert.Equal((LevelData.CellType.Bonus, 0), (saved.explicitCells[1].type, saved.explicitCells[1].bonusTypeIndex));
            Assert.EndsWith("(" + saved.opponent.name + ")", opponent);
        }

        [Fact]
        public void UndoRestoresTheGridAndRedoRepeatsTheEditByKeysAndButtons()
        {
            OpenEditor();
            string[] before = Grid();
            // The Bomb's icon takes the number's place.
            Run("click BonusPaletteItem(Clone)#5", "click NumberMatrixCellEditor(Clone)#3");
            string[] edited = Grid();
            // The third cell showed a number before the paint and shows nothing after it.
            Assert.NotEqual("", before[2]);
            Assert.Equal("", edited[2]);

            Run("key LeftCtrl+Z");
            Assert.Equal(before, Grid());
            Run("key LeftCtrl+Y");
            Assert.Equal(edited, Grid());
            Run("click undoButton");
            Assert.Equal(before, Grid());
            Run("click redoButton");
            Assert.Equal(edited, Grid());

            // Clear empties every cell, and a single undo restores the whole grid as it was before
            // Clear, so Clear counts as one undo step.
            Run("click clearButton");
            Assert.All(Grid(), cell => Assert.Equal("", cell));
            Run("key LeftCtrl+Z");
            Assert.Equal(edited, Grid());
        }

        [Fact]
        public void BackWithChangesAsksCancelKeepsThemDiscardLeavesWithoutSaving()
        {
            OpenEditor();
            PaintSevenAndDouble();
            string[] edited = Grid();

            Run("click backButton", "frames 30");
            Assert.Contains(SaveQuestion, EngineHost.VisibleTexts());
            // Cancel closes the question and stays in the editor with the edits kept.
            Run("click buttonCancel", "frames 30");
            Assert.DoesNotContain(SaveQuestion, EngineHost.VisibleTexts());
            Assert.Equal(BaseScreen.Type.LEVEL_EDITOR, Current);
            Assert.Equal(edited, Grid());

            Run("click backButton", "frames 30", "click buttonNo", "frames 60");
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
            // The stored level's second cell is not the Bonus just painted, which shows the edit
            // was not written.
            Assert.NotEqual(LevelData.CellType.Bonus, Assert.Single(ExternalLevelStore.LoadAll()).explicitCells[1].type);
        }

        [Fact]
        public void TestStartsAMatchOnTheEditedGrid()
        {
            OpenEditor();
            PaintSevenAndDouble();
            Run("click testButton");
            StoryModeManager story = StoryModeManager.Instance;
            Assert.True(story.IsTestLevelActive);
            LevelData level = story.CurrentLevel;

            // A number cell plays its value, a bonus cell the level's bonus value.
            int Expected(LevelData.CellDef cell) => cell.type == LevelData.CellType.Bonus ? level.bonusCellValue : cell.value;
            NumberMatrixGame game = null;
            // Dealt sets game as a side effect. Index i maps to row i / columns and column i %
            // columns; with 5 columns, i = 7 is row 1, column 2. Up to 900 frames are allowed for
            // the match to appear.
            bool Dealt() => (game = Object.FindObjectOfType<NumberMatrixGame>()) != null
                && game.rows == level.rows && game.columns == level.columns
                && Enumerable.Range(0, level.rows * level.columns)
                    .All(i => game.GetCellValue(i / level.columns, i % level.columns) == Expected(level.explicitCells[i]));
            for (int i = 0; i < 900 && !(Current == BaseScreen.Type.GAME && Dealt()); i++) EngineHost.Step();
            Assert.Equal(BaseScreen.Type.GAME, Current);
            Assert.True(Dealt());
            // The first cell was painted 7 and is a number cell, so it plays its own value.
            Assert.Equal(7, game.GetCellValue(0, 0));
        }
    }
}
