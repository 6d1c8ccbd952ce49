using System;
using System.Collections.Generic;
using MelvaRex;
using MelvaRex.Controls;
using MelvaRex.Screen;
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
        /// The main menu: the logo, the main entries and the submenus (Play, Story, save slots,
        /// Options with its tabs and the key rebinding rows), each panel with its own menu cursor.
        /// </summary>
        static MainMenuScreen BuildMainMenuScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("MainMenuScreen", parent, typeof(CanvasGroup));
            MainMenuScreen menu = go.AddComponent<MainMenuScreen>();
            Transform root = go.transform;
            Wire(menu, "rootCanvasGroup", go.GetComponent<CanvasGroup>());

            Image logo = Place<Image>("logoObject", root, 0f, 380f, 900f, 200f);
            Entrance(logo, EntranceEffect.SlideFrom.Top, 400f);
            Wire(menu, "logoObject", logo.gameObject);

            // Main panel: the entries top to bottom, sliding in from alternate sides.
            Transform main = MenuPanel(menu, "mainPanel", root);
            Wire(menu, "mainCursor", main.GetComponent<MenuCursorController>());
            string[,] mainEntries =
            {
                { "playButton", "menu.play" }, { "hiScoreButton", "menu.hiscore" }, { "replayButton", "menu.replays" },
                { "levelEditorButton", "menu.level_editor" }, { "optionsButton", "menu.options" },
                { "helpButton", "menu.help" }, { "creditsButton", "menu.credits" }, { "exitButton", "menu.exit" },
            };
            for (int i = 0; i < mainEntries.GetLength(0); i++)
            {
                Button button = MenuButton(mainEntries[i, 0], main, 0f, 180f - 70f * i, mainEntries[i, 1]);
                Entrance(button, i % 2 == 0 ? EntranceEffect.SlideFrom.Left : EntranceEffect.SlideFrom.Right);
                Wire(menu, mainEntries[i, 0], button);
            }

            Transform play = MenuPanel(menu, "playPanel", root);
            string[,] playEntries =
            {
                { "storyButton", "menu.story" }, { "neverEndingButton", "menu.never_ending" },
                { "playerVsCpuButton", "menu.player_vs_cpu" }, { "playerVsPlayerButton", "menu.player_vs_player" },
                { "networkButton", "menu.network" }, { "playBackButton", "menu.back" },
            };
            for (int i = 0; i < playEntries.GetLength(0); i++)
                Wire(menu, playEntries[i, 0], MenuButton(playEntries[i, 0], play, 0f, 180f - 70f * i, playEntries[i, 1]));

            // The story panel's buttons are restacked by the screen from y = -20 in steps of 60.
            Transform story = MenuPanel(menu, "storyPanel", root);
            var storyRect = (RectTransform)story;
            storyRect.anchorMin = storyRect.anchorMax = new Vector2(0.5f, 0.5f);
            storyRect.sizeDelta = new Vector2(1920f, 600f);
            storyRect.anchoredPosition = new Vector2(0f, 200f);
            string[,] storyEntries =
            {
                { "storyContinueButton", "menu.continue" }, { "storyNewGameButton", "menu.new_game" },
                { "storyLoadButton", "menu.load" }, { "storyBackButton", "menu.back" },
            };
            for (int i = 0; i < storyEntries.GetLength(0); i++)
                Wire(menu, storyEntries[i, 0], MenuButton(storyEntries[i, 0], story, 0f, -20f - 60f * i, storyEntries[i, 1]));

            // Save slots: one card a slot (Label, Empty, Info, Date, Ultimates), numbered in order.
            Transform slots = MenuPanel(menu, "slotsPanel", root);
            Text("SubmenuTitle", slots, 0f, 300f, "slots.title_load", 1200f);
            var slotButtons = new Button[SaveSlotData.SlotCount];
            for (int i = 0; i < slotButtons.Length; i++)
            {
                Button card = Place<Button>("Slot" + (i + 1), slots, 0f, 150f - 150f * i, 900f, 130f);
                ((RectTransform)LabelOf(card).transform).anchoredPosition = new Vector2(-250f, 35f);
                Text("Empty", card.transform, 0f, 0f, null, 400f, 40f);
                Text("Info", card.transform, 0f, 0f, null, 800f, 40f);
                Text("Date", card.transform, 250f, -40f, null, 400f, 40f);
                Place<RectTransform>("Ultimates", card.transform, -250f, -40f, 300f, 40f);
                slotButtons[i] = card;
            }
            Wire(menu, "slotButtons", slotButtons);
            Wire(menu, "slotsBackButton", MenuButton("slotsBackButton", slots, 0f, -300f, "menu.back"));
            Wire(menu, "ultimateIconForSlots", Resources.Load<Sprite>("Textures/UltimateIcon"));
            Wire(menu, "demoLockSprite", Resources.Load<Sprite>("Textures/Lock"));

            BuildOptionsPanel(menu, MenuPanel(menu, "optionsPanel", root));

            // The corner hint that stands for Back in every submenu.
            GameObject backHint = Place<RectTransform>("backHint", root, 760f, -480f, 300f, 60f).gameObject;
            KeyBadge("Key", backHint.transform, -90f, InputActionId.MenuCancel);
            Text("Label", backHint.transform, 60f, 0f, "menu.back", 200f);
            Wire(menu, "backHint", backHint);
            Wire(menu, "versionText", Text("versionText", root, 760f, -520f, null, 300f, 40f));

            // Brightness: a black sheet over the whole canvas (alpha = 1 - brightness).
            GameObject dim = SceneBuilder.Panel("BrightnessOverlay", root.root, typeof(CanvasRenderer), typeof(Image));
            Image overlay = dim.GetComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, 0f);
            overlay.raycastTarget = false;
            Wire(menu, "brightnessOverlay", overlay);

            // What is left (the preview audio source) is a child named after its field.
            SceneBuilder.Fill(menu);
            return menu;
        }

        /// <summary>A submenu panel over the whole screen, faded by its CanvasGroup, with its own menu cursor.</summary>
        static Transform MenuPanel(MainMenuScreen menu, string field, Transform parent)
        {
            GameObject panel = SceneBuilder.Panel(field, parent, typeof(CanvasGroup));
            panel.AddComponent<MenuCursorController>();
            Wire(menu, field, panel);
            return panel.transform;
        }

        /// <summary>
        /// Options: the tab buttons over their groups (GAME, DISPLAY, GRAPHICS, SOUND, CONTROLS, in
        /// the same order), a list of value buttons and sliders in each, Save and Reset all below.
        /// </summary>
        static void BuildOptionsPanel(MainMenuScreen menu, Transform options)
        {
            Wire(menu, "optionsCursor", options.GetComponent<MenuCursorController>());
            string[] tabs = { "game", "display", "graphics", "sound", "controls" };
            var tabButtons = new Button[tabs.Length];
            var groups = new GameObject[tabs.Length];
            for (int i = 0; i < tabs.Length; i++)
            {
                tabButtons[i] = MenuButton("Tab_" + tabs[i], options, -640f + 320f * i, 440f, "menu.options_tab_" + tabs[i], 300f);
                // Tabs change by click or the tab keys; the cursor walks only the active group.
                tabButtons[i].gameObject.AddComponent<MenuCursorIgnore>();
                groups[i] = SceneBuilder.Panel("Group_" + tabs[i], options);
            }
            Wire(menu, "optionsTabButtons", tabButtons);
            Wire(menu, "optionsTabGroups", groups);

            // A column of rows in a group, top to bottom; value buttons get their text from the screen.
            float y = 0f;
            Transform group = null;
            void Column(int tab) { group = groups[tab].transform; y = 340f; }
            Button Row(string field, string key = null, float x = 0f, float width = 700f)
            {
                Button button = MenuButton(field, group, x, y, key, width);
                Wire(menu, field, button);
                if (x == 0f) y -= 64f;
                return button;
            }
            void SliderRow(string field, string muteField = null)
            {
                Slider slider = Place<Slider>(field, group, -100f, y, 600f, 50f);
                Text("Label", slider.transform, 0f, 0f, null, 600f, 50f);
                Wire(menu, field, slider);
                if (muteField != null) Row(muteField, null, 350f, 180f);
                y -= 64f;
            }

            Column(0);
            Wire(menu, "languageToggleButtonText", LabelOf(Row("languageToggleButton")));
            Row("inputModeButton");
            Row("dialogSpeedButton");
            Row("autoDialogsButton");
            Row("opponentVoicesButton");
            Row("statsButton");
            Row("resetProgressButton", "menu.reset_progress");
            Row("resetGameDefaultsButton", "menu.reset_defaults");

            Column(1);
            Wire(menu, "fullscreenButtonText", LabelOf(Row("fullscreenButton")));
            Row("resolutionButton");
            Row("monitorButton");
            Row("vsyncButton");
            Row("fpsButton");
            Row("runInBackgroundButton");
            SliderRow("brightnessSlider");
            Row("resetDisplayDefaultsButton", "menu.reset_defaults");

            Column(2);
            Row("vhsButton");
            foreach (string slider in new[] { "vhsColorSlider", "vhsNoiseSlider", "vhsTrackingSlider", "vhsFadeSlider", "vhsScanlinesSlider", "vhsScanThicknessSlider", "vhsRollSlider" })
                SliderRow(slider);
            Row("cursorModeButton");
            Row("flyingBackgroundButton");
            Row("resetGraphicsDefaultsButton", "menu.reset_defaults");

            Column(3);
            SliderRow("masterVolumeSlider", "masterMuteButton");
            SliderRow("musicVolumeSlider", "musicMuteButton");
            SliderRow("sfxVolumeSlider", "soundMuteButton");
            SliderRow("speechVolumeSlider", "speechMuteButton");
            Wire(menu, "musicMuteButtonText", LabelOf(group.Find("musicMuteButton")));
            Wire(menu, "soundMuteButtonText", LabelOf(group.Find("soundMuteButton")));
            Row("speakerModeButton");
            Row("muteInBackgroundButton");
            Row("resetSoundDefaultsButton", "menu.reset_defaults");

            Column(4);
            Row("rebindSchemeSwitchButton");
            BuildRebindRows(menu, group);
            y = -330f;
            Row("resetControlsDefaultsButton", "menu.reset_defaults");

            // Under every tab: Back (hidden, the corner hint stands for it), Save and Reset all.
            group = options;
            y = -440f;
            Row("optionsBackButton", "menu.back", -500f, 300f);
            Row("optionsSaveButton", "common.save", -160f, 300f);
            Row("resetAllDefaultsButton", "menu.reset_all", 180f, 300f);
        }

        /// <summary>
        /// The Controls tab: a scroll list with a row a rebindable action (header MENU, then GAME),
        /// the line with the full name of the binding under the cursor and the waiting hints. The row
        /// and header prefabs are what the screen adds for an action with no row.
        /// </summary>
        static void BuildRebindRows(MainMenuScreen menu, Transform group)
        {
            ScrollRect scroll = Place<ScrollRect>("RebindScroll", group, 0f, 20f, 1200f, 560f);
            RectTransform content = scroll.content;
            Wire(menu, "rebindRowsContainer", content);
            float y = 250f;
            foreach ((string key, string prefix) in new[] { ("controls.group_menu", "Menu"), ("controls.group_game", "Game") })
            {
                Text("Header_" + key, content, 0f, y, key);
                y -= 56f;
                foreach (InputActionId action in Enum.GetValues(typeof(InputActionId)))
                {
                    if (!action.ToString().StartsWith(prefix, StringComparison.Ordinal)) continue;
                    GameObject row = Place<RectTransform>("Row_" + action, content, 0f, y, 1100f, 50f).gameObject;
                    RebindRow(row).action = action;
                    y -= 56f;
                }
            }
            GameObject rowPrefab = EngineHost.CreatePrefab("RebindRow", typeof(RectTransform));
            ((RectTransform)rowPrefab.transform).sizeDelta = new Vector2(1100f, 50f);
            RebindRow(rowPrefab);
            Wire(menu, "rebindRowPrefab", rowPrefab);
            GameObject headerPrefab = EngineHost.CreatePrefab("RebindGroupHeader", typeof(RectTransform));
            Text("Label", headerPrefab.transform, 0f, 0f);
            Wire(menu, "rebindGroupHeaderPrefab", headerPrefab);

            TextMeshProUGUI hint = Text("rebindHint", group, 0f, -290f, null, 1200f);
            Wire(menu, "rebindHint", hint.gameObject);
            Wire(menu, "rebindFullNameText", Text("rebindFullNameText", group, 0f, -250f, null, 1200f));
            Wire(menu, "rebindClearHint", KeyHint("rebindClearHint", group, 300f, -390f, InputActionId.MenuDelete, "controls.menu_delete"));
            Wire(menu, "rebindCancelHint", KeyHint("rebindCancelHint", group, -300f, -390f, InputActionId.MenuCancel, "controls.cancel"));
        }

        /// <summary>A row of RebindRowWidgets: the action's label and a button a slot, each with its glyph and key cap.</summary>
        static RebindRowWidgets RebindRow(GameObject row)
        {
            RebindRowWidgets widgets = row.AddComponent<RebindRowWidgets>();
            widgets.label = Text("Label", row.transform, -300f, 0f, null, 500f, 50f);
            var slots = new List<Button>();
            var glyphs = new List<Image>();
            var caps = new List<Image>();
            for (int i = 0; i < KeyBinds.SlotCount; i++)
            {
                Button slot = Place<Button>("Slot" + (i + 1), row.transform, 150f + 250f * i, 0f, 220f, 50f);
                caps.Add(Place<Image>("KeyCap", slot.transform, 0f, 0f, 200f, 44f));
                glyphs.Add(Place<Image>("Glyph", slot.transform, 0f, 0f, 44f, 44f));
                LabelOf(slot).transform.SetAsLastSibling();
                slots.Add(slot);
            }
            widgets.slots = slots.ToArray();
            widgets.slotGlyphs = glyphs.ToArray();
            widgets.slotKeyCaps = caps.ToArray();
            return widgets;
        }

        /// <summary>The key (or pad button) bound to the action, drawn as a key cap with its name (InputHint finds its image and text).</summary>
        static InputHint KeyBadge(string name, Transform parent, float x, InputActionId action)
        {
            Image cap = Place<Image>(name, parent, x, 0f, 80f, 44f);
            Text("Text", cap.transform, 0f, 0f, null, 80f, 44f);
            InputHint badge = cap.gameObject.AddComponent<InputHint>();
            Wire(badge, "action", action);
            return badge;
        }

        /// <summary>A hint: the key badge of an action and a label (the screen shows and hides it).</summary>
        static GameObject KeyHint(string name, Transform parent, float x, float y, InputActionId action, string key)
        {
            GameObject hint = Place<RectTransform>(name, parent, x, y, 400f, 50f).gameObject;
            KeyBadge("Key", hint.transform, -120f, action);
            Text("Label", hint.transform, 60f, 0f, key, 280f, 44f);
            hint.SetActive(false);
            return hint;
        }
    }
}
