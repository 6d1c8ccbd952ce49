/*
 * Builds the level editor screen in groups under the screen's root. These are the top bar, the
 * settings panel and the grid container with its side and pan buttons. Then come the right panel
 * with palettes, the selection cursor and the tools, and finally the select dialog and the rename
 * popup, both left hidden. The helpers at the end make each control and wire it to the screen
 * field of the same name, so an object's name doubles as its field name. Prefabs for palette
 * tiles, bonus-count strips, level rows and an editor cell are built here as well.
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
        /// <summary>
        /// The level editor: the top bar (Back, level list, select dialog, new, save, test), the
        /// level's settings on the left, the grid with its +/- and pan buttons in the middle, the
        /// palettes and the grid tools on the right; the select dialog and the rename popup wait hidden.
        /// </summary>
        static LevelEditorScreen BuildLevelEditorScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("LevelEditorScreen", parent);
            LevelEditorScreen editor = go.AddComponent<LevelEditorScreen>();
            Transform root = go.transform;

            // Top bar.
            EditorButton(editor, "backButton", root, -840f, 490f, "Back", 180f);
            // The level dropdown is made with no options.
            Wire(editor, "levelDropdown", EditorDropdown("levelDropdown", root, -520f, 490f, 400f));
            // The top bar runs left to right at y 490, each button centred on its x with the given
            // width.
            EditorButton(editor, "selectLevelButton", root, -200f, 490f, "Levels…", 200f);
            EditorButton(editor, "newLevelButton", root, 0f, 490f, "New", 160f);
            EditorButton(editor, "saveButton", root, 180f, 490f, "Save", 160f);
            EditorButton(editor, "saveAsNewButton", root, 380f, 490f, "Save as new", 200f);
            EditorButton(editor, "testButton", root, 580f, 490f, "Test", 160f);
            EditorButton(editor, "tabButton", root, 760f, 490f, "Tab", 120f);
            EditorButton(editor, "zoomButton", root, 880f, 490f, "Zoom", 100f);

            // The level's settings.
            Transform control = SceneBuilder.Panel("controlPanel", root).transform;
            Wire(editor, "controlPanel", control.gameObject);
            // EditorField puts the caption left of the field: for this 300-wide field at x -720
            // the caption centre is -720 - 150 - 90 = -960.
            EditorField(editor, "levelNameField", control, -720f, 420f, "Name", 300f);
            // Numeric settings pair up in two columns at x -800 and -600, with rows 60 apart.
            EditorField(editor, "rowsField", control, -800f, 360f, "Rows", 80f);
            EditorField(editor, "columnsField", control, -600f, 360f, "Columns", 80f);
            EditorField(editor, "minValueField", control, -800f, 300f, "Min", 80f);
            EditorField(editor, "maxValueField", control, -600f, 300f, "Max", 80f);
            EditorField(editor, "startRowField", control, -800f, 240f, "Start row", 80f);
            EditorField(editor, "startColumnField", control, -600f, 240f, "Start column", 80f);
            TMP_Dropdown difficulty = EditorDropdown("difficultyDropdown", control, -720f, 180f, 400f);
            // Enum.GetValues returns the values in ascending order, so the options list the
            // difficulties in that order, each labelled by its enum name.
            foreach (NumberMatrixGame.Difficulty d in System.Enum.GetValues(typeof(NumberMatrixGame.Difficulty)))
                difficulty.options.Add(new TMP_Dropdown.OptionData(d.ToString()));
            Wire(editor, "difficultyDropdown", difficulty);
            Wire(editor, "opponentDropdown", EditorDropdown("opponentDropdown", control, -720f, 120f, 400f));
            // These options keep a fixed order, so option 0 is Player, 1 is CPU and 2 is Random;
            // the axis list follows the same pattern.
            Wire(editor, "whoStartsDropdown", EditorDropdown("whoStartsDropdown", control, -720f, 60f, 400f, "Player", "CPU", "Random"));
            Wire(editor, "axisDropdown", EditorDropdown("axisDropdown", control, -720f, 0f, 400f, "Horizontal", "Vertical", "Random"));
            // Toggles go down 50 apart, from y -60 to -210.
            EditorToggle(editor, "randomNumbersToggle", control, -720f, -60f, "Random numbers each play");
            EditorToggle(editor, "randomBonusesToggle", control, -720f, -110f, "Random bonuses each play");
            EditorToggle(editor, "isInternalToggle", control, -720f, -160f, "Internal level");
            EditorToggle(editor, "isBonusLevelToggle", control, -720f, -210f, "Bonus level");
            Wire(editor, "bonusTargetDropdown", EditorDropdown("bonusTargetDropdown", control, -720f, -260f, 400f));
            // The bonus counts for random bonuses, a strip a type, stacked in a column.
            RectTransform counts = Place<RectTransform>("bonusTypeListContainer", control, -720f, -410f, 400f, 240f);
            // The layout group stacks the strips made from the strip prefab; its 240 height holds
            // eight 30-high strips.
            counts.gameObject.AddComponent<VerticalLayoutGroup>();
            Wire(editor, "bonusTypeListContainer", counts);
            Wire(editor, "bonusTypeTogglePrefab", BonusCountStripPrefab());

            // The grid: cells are made by the screen; the side buttons and counts stay its children.
            RectTransform grid = Place<RectTransform>("gridContainer", root, 0f, -20f, 600f, 600f);
            Wire(editor, "gridContainer", grid);
            // Each side gets a plus, a minus and a "+0" button and a count label, wired as side +
            // suffix (topPlusButton, leftCountLabel ...): twelve buttons and four labels in all.
            foreach (string side in new[] { "top", "bottom", "left", "right" })
            {
                // Every side and pan button is placed at the grid's centre (0, 0); nothing here
                // spreads them out.
                EditorButton(editor, side + "PlusButton", grid, 0f, 0f, "+", 40f);
                EditorButton(editor, side + "MinusButton", grid, 0f, 0f, "-", 40f);
                EditorButton(editor, side + "PlusFilledButton", grid, 0f, 0f, "+0", 40f);
                Wire(editor, side + "CountLabel", Text(side + "CountLabel", grid, 0f, 0f, null, 60f, 40f));
            }
            EditorButton(editor, "panUpButton", grid, 0f, 0f, "^", 40f);
            EditorButton(editor, "panDownButton", grid, 0f, 0f, "v", 40f);
            EditorButton(editor, "panLeftButton", grid, 0f, 0f, "<", 40f);
            EditorButton(editor, "panRightButton", grid, 0f, 0f, ">", 40f);

            // Palettes and grid tools.
            Transform right = SceneBuilder.Panel("rightPanel", root).transform;
            Wire(editor, "rightPanel", right.gameObject);
            Wire(editor, "selectionLabel", Text("selectionLabel", right, 720f, 420f, null, 400f));
            Wire(editor, "numberPaletteContainer", Place<RectTransform>("numberPaletteContainer", right, 720f, 300f, 400f, 160f));
            // The number and bonus palettes each get a 400x160 container and a tile prefab of
            // their own name.
            Wire(editor, "numberPaletteItemPrefab", PaletteItemPrefab("NumberPaletteItem"));
            Wire(editor, "bonusPaletteContainer", Place<RectTransform>("bonusPaletteContainer", right, 720f, 100f, 400f, 160f));
            Wire(editor, "bonusPaletteItemPrefab", PaletteItemPrefab("BonusPaletteItem"));
            // The cursor starts at the number palette's position (720, 300) and gets its own rect
            // and image wired before the screen receives it.
            Image cursorImage = Place<Image>("selectionCursor", right, 720f, 300f, 70f, 70f);
            NumberMatrixCursor cursor = cursorImage.gameObject.AddComponent<NumberMatrixCursor>();
            Wire(cursor, "cursorRect", cursorImage.rectTransform);
            Wire(cursor, "cursorImage", cursorImage);
            Wire(editor, "selectionCursor", cursor);
            string[,] tools =
            {
                { "randomizeButton", "Randomize" }, { "clearButton", "Clear" }, { "fillButton", "Fill" },
                { "fillAllButton", "Fill all" }, { "undoButton", "Undo" }, { "redoButton", "Redo" },
            };
            // Tools fill two columns, even indexes at x 620 and odd ones at 820, in rows 70 apart
            // from y -100: Randomize (620, -100), Clear (820, -100), Undo (620, -240), Redo (820,
            // -240).
            for (int i = 0; i < tools.GetLength(0); i++)
                EditorButton(editor, tools[i, 0], right, i % 2 == 0 ? 620f : 820f, -100f - 70f * (i / 2), tools[i, 1], 180f);

            // Bonus icons as the board shows them; the tooltip the bonus palette shares.
            string[,] icons =
            {
                { "ultimateBonusIcon", "ultimate" }, { "bombBonusIcon", "bomb" }, { "diamondBonusIcon", "diamond" },
                { "tntBonusIcon", "tnt" }, { "teleportBonusIcon", "teleport" }, { "swapBonusIcon", "swap" },
                { "lightningBonusIcon", "lightning" }, { "finishBonusIcon", "finish" }, { "convertBonusIcon", "convert" },
                { "pawBonusIcon", "paw" },
            };
            // Each icon field pairs with a sprite under Sprites/Bonus, a different folder from the
            // Textures/Bonus the help screen loads from.
            for (int i = 0; i < icons.GetLength(0); i++)
                Wire(editor, icons[i, 0], Art("Sprites/Bonus/" + icons[i, 1]));
            // Assigned directly to the field rather than through Wire.
            editor.sharedHoverTooltipPrefab = TooltipPrefab();

            BuildSelectLevelDialog(editor, root);
            BuildRenamePopup(editor, root);
            // Fill runs last, after both hidden dialogs and their references exist.
            SceneBuilder.Fill(editor, 1);
            return editor;
        }

        /// <summary>The select dialog: a row a level (name, file, delete, rename), the move mode and Close.</summary>
        static void BuildSelectLevelDialog(LevelEditorScreen editor, Transform root)
        {
            Image dialog = Place<Image>("selectLevelDialog", root, 0f, 0f, 1000f, 800f);
            Wire(editor, "selectLevelDialog", dialog.gameObject);
            // The move button gets no label text here; its label object goes to moveModeLabel
            // instead.
            Button move = EditorButton(editor, "moveModeButton", dialog.transform, -300f, 350f, null, 300f);
            Wire(editor, "moveModeLabel", LabelOf(move));
            EditorButton(editor, "selectLevelCloseButton", dialog.transform, 380f, 350f, "Close", 180f);
            RectTransform content = Place<RectTransform>("selectLevelContent", dialog.transform, 0f, -40f, 960f, 680f);
            // Rows made from the row template stack downward in this content, 6 apart.
            content.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 6f;
            Wire(editor, "selectLevelContent", content);

            // None of the row template's parts is wired to a field: the child names LevelNameText,
            // FileNameText, RenameButton and DeleteButton are all that marks them.
            GameObject row = EngineHost.CreatePrefab("LevelRow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            ((RectTransform)row.transform).sizeDelta = new Vector2(960f, 60f);
            Text("LevelNameText", row.transform, -250f, 0f, null, 420f);
            Text("FileNameText", row.transform, 150f, 0f, null, 380f);
            LabelOf(Place<Button>("RenameButton", row.transform, 360f, 0f, 100f)).text = "Rename";
            LabelOf(Place<Button>("DeleteButton", row.transform, 430f, 0f, 100f)).text = "Delete";
            Wire(editor, "selectLevelRowTemplate", row);
            // Hidden only after all its children are built; the rename popup does the same.
            dialog.gameObject.SetActive(false);
        }

        static void BuildRenamePopup(LevelEditorScreen editor, Transform root)
        {
            // Centred over the screen at 700x300, with the input field above OK and Cancel.
            Image popup = Place<Image>("renamePopup", root, 0f, 0f, 700f, 300f);
            Wire(editor, "renamePopup", popup.gameObject);
            Wire(editor, "renameInputField", Place<TMP_InputField>("renameInputField", popup.transform, 0f, 60f, 600f));
            EditorButton(editor, "renameConfirmButton", popup.transform, -150f, -80f, "OK", 200f);
            EditorButton(editor, "renameCancelButton", popup.transform, 150f, -80f, "Cancel", 200f);
            popup.gameObject.SetActive(false);
        }

        /// <summary>The editor's cell (Resources "Prefabs/NumberMatrixCellEditor"): background, digits, number text, highlights, bonus icon.</summary>
        static GameObject EditorCellPrefab()
        {
            // Unlike the screen's parts, the cell's references are filled through SetField.
            GameObject go = EngineHost.CreatePrefab("NumberMatrixCellEditor", typeof(RectTransform));
            var cell = go.AddComponent<NumberMatrixCell>();
            SetField(cell, "background", SceneBuilder.Add<Image>("BackgroundImage", go.transform));
            SetField(cell, "numberImage", SceneBuilder.Add<Image>("NumberImage", go.transform));
            SetField(cell, "numberImageTens", SceneBuilder.Add<Image>("NumberImageTens", go.transform));
            SetField(cell, "numberText", SceneBuilder.Add<TextMeshProUGUI>("NumberText", go.transform));
            // Both highlights, like the bonus icon after them, start inactive.
            foreach (string highlight in new[] { "playerHighlight", "cpuHighlight" })
            {
                Image image = SceneBuilder.Add<Image>(highlight, go.transform);
                image.gameObject.SetActive(false);
                SetField(cell, highlight, image);
            }
            Image icon = SceneBuilder.Add<Image>("bonusIconImage", go.transform);
            icon.gameObject.SetActive(false);
            SetField(cell, "bonusIconImage", icon);
            // No digit art here: the number shows as text.
            SetField(cell, "useNumberImageMode", false);
            return go;
        }

        /// <summary>A palette tile: its image and a text child.</summary>
        static GameObject PaletteItemPrefab(string name)
        {
            // A 60x60 tile whose text child is named "Text".
            GameObject item = EngineHost.CreatePrefab(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            ((RectTransform)item.transform).sizeDelta = new Vector2(60f, 60f);
            SceneBuilder.Add<TextMeshProUGUI>("Text", item.transform);
            return item;
        }

        /// <summary>A bonus type's strip: icon, name ("Text") and its count field.</summary>
        static GameObject BonusCountStripPrefab()
        {
            // The LayoutElement's preferred height of 30 is what the column's VerticalLayoutGroup
            // reads, and it matches the 30-high size set below.
            GameObject strip = EngineHost.CreatePrefab("BonusTypeStrip", typeof(RectTransform), typeof(LayoutElement));
            ((RectTransform)strip.transform).sizeDelta = new Vector2(400f, 30f);
            strip.GetComponent<LayoutElement>().preferredHeight = 30f;
            // Across the 400-wide strip, the icon sits at -180, the name at -40 (240 wide), and
            // the count field at 150, spanning 110 to 190.
            Place<Image>("Icon", strip.transform, -180f, 0f, 30f, 30f);
            Text("Text", strip.transform, -40f, 0f, null, 240f, 30f);
            Place<TMP_InputField>("Count", strip.transform, 150f, 0f, 80f, 30f);
            return strip;
        }

        /// <summary>
        /// Makes a button, sets its label unless label is null, and wires it under its own object
        /// name, so that name must match the screen's field.
        /// </summary>
        static Button EditorButton(LevelEditorScreen editor, string name, Transform parent, float x, float y, string label, float width)
        {
            Button button = Place<Button>(name, parent, x, y, width);
            if (label != null) LabelOf(button).text = label;
            Wire(editor, name, button);
            return button;
        }

        /// <summary>A text field with its caption to the left.</summary>
        static void EditorField(LevelEditorScreen editor, string name, Transform parent, float x, float y, string caption, float width)
        {
            // The caption width is fixed at 160, whatever the field's width.
            Text(name + "Caption", parent, x - width / 2f - 90f, y, null, 160f).text = caption;
            Wire(editor, name, Place<TMP_InputField>(name, parent, x, y, width));
        }

        static TMP_Dropdown EditorDropdown(string name, Transform parent, float x, float y, float width, params string[] options)
        {
            TMP_Dropdown dropdown = Place<TMP_Dropdown>(name, parent, x, y, width);
            foreach (string option in options) dropdown.options.Add(new TMP_Dropdown.OptionData(option));
            // RefreshShownValue updates the caption after the options are added; with no options
            // passed, the list stays empty.
            dropdown.RefreshShownValue();
            return dropdown;
        }

        static void EditorToggle(LevelEditorScreen editor, string name, Transform parent, float x, float y, string label)
        {
            // Every toggle is 400x40, so only x, y and the label differ.
            Toggle toggle = Place<Toggle>(name, parent, x, y, 400f, 40f);
            LabelOf(toggle).text = label;
            Wire(editor, name, toggle);
        }
    }
}
