/*
 * Builds the hi-score screen: two tab buttons, the page line, then one row of rank, name and score
 * texts for each place in the table. The three text arrays are wired to the screen in row order.
 */
using MelvaRex.Screen.Screens;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The Hi-score screen: the Story and Never Ending tabs, the page line, a row a place (rank, signature, total) and Back.</summary>
        static HiScoreScreen BuildHiScoreScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("HiScoreScreen", parent);
            HiScoreScreen hiScores = go.AddComponent<HiScoreScreen>();
            Transform root = go.transform;
            Wire(hiScores, "storyTabButton", MenuButton("storyTabButton", root, -250f, 420f, "hiscore.tab_story", 400f));
            Wire(hiScores, "neverEndingTabButton", MenuButton("neverEndingTabButton", root, 250f, 420f, "hiscore.tab_neverending", 400f));
            Wire(hiScores, "pageText", Text("pageText", root, 0f, 340f, null, 800f));
            // The row count comes from HighScoreManager.TableSize, so the arrays and the rows
            // always match the table; with a size of 0 the arrays are empty and no rows are made.
            int rows = HighScoreManager.TableSize;
            var ranks = new TMP_Text[rows];
            var names = new TMP_Text[rows];
            var scores = new TMP_Text[rows];
            for (int i = 0; i < rows; i++)
            {
                // Rows go down 64 apart from y 250: row 0 at 250, row 1 at 186, row 2 at 122; the
                // three columns sit at x -560, -40 and 560.
                float y = 250f - 64f * i;
                // Object names count from 1 ("Rank1" for index 0), while the array index i stays
                // 0-based.
                ranks[i] = Text("Rank" + (i + 1), root, -560f, y, null, 120f);
                names[i] = Text("Name" + (i + 1), root, -40f, y, null, 800f);
                scores[i] = Text("Score" + (i + 1), root, 560f, y, null, 240f);
            }
            Wire(hiScores, "rankTexts", ranks);
            Wire(hiScores, "nameTexts", names);
            Wire(hiScores, "scoreTexts", scores);
            Wire(hiScores, "backButton", MenuButton("backButton", root, -760f, 480f, "menu.back", 300f));
            SceneBuilder.Fill(hiScores);
            return hiScores;
        }
    }
}
