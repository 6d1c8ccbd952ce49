using MelvaRex.Screen.Screens;
using MelvaRex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>
        /// The Game screen: the match (BuildMatch) in the middle, the HUDs at the sides, the
        /// opponent's dialogue bubble over a backdrop, the move history, the pause menu and the
        /// hi-score entry with its signature editor. The rest (banner, arrows, hourglasses, audio,
        /// the replay player ...) are children named after their fields.
        /// </summary>
        static GameScreen BuildGameScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("GameScreen", parent);
            GameScreen screen = go.AddComponent<GameScreen>();
            Transform root = go.transform;

            // The match, and the screen's references to its texts and objects.
            NumberMatrixGame game = BuildMatch(root);
            Wire(screen, "numberMatrixGame", game);
            Wire(screen, "playerScoreText", (TextMeshProUGUI)game.playerScoreText);
            Wire(screen, "cpuScoreText", (TextMeshProUGUI)game.cpuScoreText);
            Wire(screen, "gameOverText", game.gameOverText.gameObject);
            Wire(screen, "messageWin", game.messageWinImage.gameObject);
            Wire(screen, "messageLose", game.messageLoseImage.gameObject);
            Wire(screen, "messageDraw", game.messageDrawImage.gameObject);
            Wire(screen, "pressAnyKeyText", game.pressAnyKeyText.gameObject);
            Wire(screen, "gameOverRevealLine", game.gameOverRevealLine.gameObject);
            Wire(screen, "newGameButton", game.newGameButton.gameObject);
            Wire(screen, "gameCursor", game.cursor.gameObject);
            Wire(screen, "sharedHoverTooltipPrefab", game.sharedHoverTooltipPrefab);

            // The HUDs fly in from the sides: the run total and the record on the player's, the
            // portrait on the CPU's.
            RectTransform playerHud = Place<RectTransform>("playerHudGroup", root, -760f, 300f, 360f, 300f);
            RectTransform cpuHud = Place<RectTransform>("cpuHudGroup", root, 760f, 300f, 360f, 300f);
            Wire(screen, "playerHudGroup", playerHud);
            Wire(screen, "cpuHudGroup", cpuHud);
            Wire(screen, "finalScoreText", Counter(screen, "finalScoreText", "finalScoreValueText", playerHud, 0f, "game.total_colon"));
            Wire(screen, "hiScoreScoreText", Counter(screen, "hiScoreScoreText", "hiScoreValueText", playerHud, -80f, "menu.hiscore"));
            Wire(screen, "cpuHudPortrait", Place<Image>("cpuHudPortrait", cpuHud, 0f, 0f, 200f, 200f));

            // The value under the cursor: a title, the value and a bonus icon.
            GameObject miniChat = Place<RectTransform>("miniChatText", root, 0f, 470f, 600f, 100f).gameObject;
            Wire(screen, "miniChatText", miniChat);
            Wire(screen, "miniChatTitleText", Text("miniChatTitleText", miniChat.transform, 0f, 25f, null, 400f, 40f));
            Wire(screen, "miniChatBodyText", Text("miniChatBodyText", miniChat.transform, 0f, -20f, null, 400f, 50f));
            Wire(screen, "miniChatIcon", Place<Image>("miniChatIcon", miniChat.transform, -240f, 0f, 60f, 60f));

            // The dialogue: a backdrop over the whole screen (a click anywhere goes on), the bubble
            // with the portrait, the name, the text and the press-key icon.
            GameObject modal = SceneBuilder.Panel("dialogueModalRoot", root, typeof(CanvasGroup));
            Wire(screen, "dialogueModalRoot", modal);
            Wire(screen, "dialogueBackdropFade", modal.GetComponent<CanvasGroup>());
            Button backdrop = SceneBuilder.Make<Button>(SceneBuilder.Panel("dialogueBackdropButton", modal.transform));
            Wire(screen, "dialogueBackdropButton", backdrop);
            Button bubble = Place<Button>("dialogueBubble", modal.transform, 0f, -300f, 1400f, 300f);
            Wire(screen, "dialogueBubble", bubble.gameObject);
            Wire(screen, "dialogueBubbleButton", bubble);
            Wire(screen, "dialoguePortrait", Place<Image>("dialoguePortrait", bubble.transform, -560f, 0f, 220f, 220f));
            Wire(screen, "dialogueNameText", Text("dialogueNameText", bubble.transform, 100f, 100f, null, 1000f, 50f));
            Wire(screen, "dialogueBodyText", Text("dialogueBodyText", bubble.transform, 100f, -20f, null, 1000f, 180f));
            Wire(screen, "pressKeyIcon", Place<Image>("pressKeyIcon", bubble.transform, 640f, -110f, 60f, 60f).rectTransform);

            // The move history: a panel with a scrolled text, opened by its button.
            Button historyButton = Place<Button>("historyButton", playerHud, 0f, -150f, 80f, 80f);
            LabelOf(historyButton).text = "?";
            Wire(screen, "historyButton", historyButton);
            GameObject history = Place<Image>("historyPanel", root, -600f, -100f, 600f, 600f).gameObject;
            ScrollRect scroll = SceneBuilder.Make<ScrollRect>(SceneBuilder.Panel("historyScrollRect", history.transform));
            scroll.viewport.gameObject.AddComponent<RectMask2D>();
            Wire(screen, "historyPanel", history);
            Wire(screen, "historyScrollRect", scroll);
            Wire(screen, "historyContentText", Text("historyContentText", scroll.content, 0f, 0f, null, 560f, 560f));

            Wire(screen, "replayPlayer", BuildReplayPlayer(root));
            BuildPauseMenu(screen, root);
            BuildHiScoreEntry(screen, root);

            // Back (the corner hint): leaves the match at once.
            Wire(screen, "backButton", MenuButton("backButton", root, 760f, -480f, "menu.back", 300f));
            SceneBuilder.Fill(screen);
            return screen;
        }

        /// <summary>A HUD counter: its label and the value under it.</summary>
        static GameObject Counter(GameScreen screen, string field, string valueField, Transform parent, float y, string labelKey)
        {
            GameObject counter = Place<RectTransform>(field, parent, 0f, y, 340f, 70f).gameObject;
            Text("Label", counter.transform, -80f, 0f, labelKey, 180f, 60f);
            Wire(screen, valueField, Text(valueField, counter.transform, 100f, 0f, null, 160f, 60f));
            return counter;
        }

        /// <summary>The pause menu: a box of buttons 90 apart over a dimmed screen.</summary>
        static void BuildPauseMenu(GameScreen screen, Transform root)
        {
            GameObject pause = SceneBuilder.Panel("pauseMenuPanel", root, typeof(CanvasRenderer), typeof(Image));
            pause.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            Transform box = Place<Image>("pauseBox", pause.transform, 0f, 0f, 600f, 520f).transform;
            string[,] buttons =
            {
                { "pauseResumeButton", "menu.continue" }, { "pauseRestartButton", "game.pause_restart" },
                { "pauseOptionsButton", "menu.options" }, { "pauseExitButton", "game.pause_exit" },
                { "pauseQuitButton", "menu.exit" },
            };
            for (int i = 0; i < buttons.GetLength(0); i++)
                Wire(screen, buttons[i, 0], MenuButton(buttons[i, 0], box, 0f, 180f - 90f * i, buttons[i, 1]));
            Wire(screen, "pauseMenuPanel", pause);
        }

        /// <summary>
        /// The hi-score entry: the run's total, the name field, the signature editor (it builds its
        /// own rows of colours, fonts and icons under itself), OK and Cancel.
        /// </summary>
        static void BuildHiScoreEntry(GameScreen screen, Transform root)
        {
            GameObject entry = SceneBuilder.Panel("hiScoreEntryPanel", root, typeof(CanvasRenderer), typeof(Image));
            entry.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            Transform box = Place<Image>("Panel", entry.transform, 0f, 0f, 1100f, 1060f).transform;
            Wire(screen, "hiScoreEntryScoreLabel", Text("hiScoreEntryScoreLabel", box, 0f, 480f, null, 900f));
            TMP_InputField name = Place<TMP_InputField>("hiScoreEntryNameInput", box, 0f, 390f, 600f, 70f);
            Wire(screen, "hiScoreEntryNameInput", name);
            RectTransform editorArea = Place<RectTransform>("hiScoreSignatureEditor", box, 0f, -40f, 1040f, 800f);
            SignatureEditor editor = editorArea.gameObject.AddComponent<SignatureEditor>();
            Wire(editor, "nameInput", name);
            Wire(screen, "hiScoreSignatureEditor", editor);
            Wire(screen, "hiScoreEntryConfirmButton", MenuButton("hiScoreEntryConfirmButton", box, -200f, -480f, "dialog.button.ok", 300f));
            Wire(screen, "hiScoreEntryCancelButton", MenuButton("hiScoreEntryCancelButton", box, 200f, -480f, "dialog.button.cancel", 300f));
            Wire(screen, "hiScoreEntryPanel", entry);
        }
    }
}
