/*
 * Runs the main menu screen, which has main, play, story, save-slot and options panels. SwitchMenu
 * moves between panels with short fade-and-slide coroutines, and Init and PlayExit animate the
 * whole menu in and out with staggered EntranceEffect components. Options edits write straight
 * into PersistenceManager's Model, so entering options takes a reflection snapshot and a
 * fingerprint of every SETTINGS_ and KEYBIND field, which lets Back offer to save, discard or
 * cancel. Most option buttons are registered as stepped values, so clicks and cursor left/right
 * both go through StepOption. On the controls tab, Update runs a per-frame wait that captures a
 * key, mouse button or pad control for rebinding. ShowOptionsOverlay can also open the options
 * panel on its own above another screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelvaRex.ScreenEffects;
using MelvaRex.Sound;
using MelvaRex.UI;
using MelvaRex.UI.Dialog;
using MelvaRex.Utils.Debug;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens {
    // Runs after the menu cursors, so a press captured by a rebind does not also act in the menu.
    [DefaultExecutionOrder(100)]
    public class MainMenuScreen : BaseScreen
    {
        /// <summary>
        /// Shared index into Init.targetFPSs, starting at the position of 60 in that array;
        /// Array.IndexOf gives -1 if 60 is absent. RevertOptionsToSnapshot and the display reset
        /// write it, SetFpsChoiceIndex moves it, and UpdateFpsText clamps it before reading the
        /// array.
        /// </summary>
        public static int fpsIndex = Array.IndexOf(MelvaRex.Init.targetFPSs, 60);

        /// <summary>
        /// Colors for the selected and unselected options tabs, applied in HandleOptionsTabClick.
        /// An unselected tab image keeps its RGB at 45% alpha, and the text colors are also passed
        /// to WaveText so the wave highlight does not restore the old color.
        /// </summary>
        private static readonly Color ActiveTabColor = Color.white;
        private static readonly Color InactiveTabColor = new Color(1f, 1f, 1f, 0.45f);
        private static readonly Color ActiveTabTextColor = GameColors.Green;
        private static readonly Color InactiveTabTextColor = GameColors.Blue;

        /// <summary>
        /// WindowModes and WindowModeKeys are parallel arrays: entry i of the keys labels entry i
        /// of the modes. WindowModeIndex, SetWindowModeIndex and UpdateFullscreenText all index
        /// both by the same position, so the two arrays must keep the same order and length.
        /// </summary>
        private static readonly FullScreenMode[] WindowModes =
        {
            FullScreenMode.Windowed,
            FullScreenMode.FullScreenWindow,
            FullScreenMode.ExclusiveFullScreen,
        };
        private static readonly string[] WindowModeKeys =
        {
            "options.window_windowed",
            "options.window_borderless",
            "options.window_fullscreen",
        };

        /// <summary>
        /// Seconds, in unscaled time, that FadeInRoutine takes to ramp rootCanvasGroup from 0 to 1
        /// after Init.
        /// </summary>
        [SerializeField] private float fadeInDuration = 0.6f;
        /// <summary>
        /// Init sets this group's alpha to 0 and fades it in; ShowOptionsOverlay sets it straight
        /// to 1 so the overlay skips the fade.
        /// </summary>
        [Header("Vstupni animace")]
        [SerializeField] private CanvasGroup rootCanvasGroup;

        /// <summary>
        /// PanelFor maps each MenuType to one of these panels. SwitchMenuRoutine and
        /// ResetToMainMenuInstantly turn on only the panel for the current menu. The story and
        /// slots panels are switched only when assigned.
        /// </summary>
        [Header("Panely (podle MenuType)")]
        [SerializeField] private GameObject mainPanel;
        [SerializeField] private GameObject playPanel;
        /// <summary>
        /// Holds Continue, New Game and Load buttons; LayoutStoryPanel restacks whichever of them
        /// are active.
        /// </summary>
        [Tooltip("Podmenu PRIBEH - Pokracovat / Nova hra / Nacist.")]
        [SerializeField] private GameObject storyPanel;
        [Tooltip("Podmenu s ulozenymi pozicemi (3 sloty).")]
        [SerializeField] private GameObject slotsPanel;
        [SerializeField] private GameObject optionsPanel;
        /// <summary>
        /// Hidden by SwitchMenuRoutine when entering OPTIONS or SLOTS and shown for the other
        /// menus. When it has an EntranceEffect, SetLogoVisible animates it in and out instead of
        /// toggling it.
        /// </summary>
        [Tooltip("Logo hry - schova se na Options panelu (potrebuje vic mista), jinak zustava viditelne.")]
        [SerializeField] private GameObject logoObject;

        [Header("Main panel tlacitka")]
        [SerializeField] private Button playButton;
        [SerializeField] private Button hiScoreButton;
        [SerializeField] private Button optionsButton;
        [SerializeField] private Button replayButton;
        [SerializeField] private Button creditsButton;
        [SerializeField] private Button helpButton;
        [SerializeField] private Button levelEditorButton;
        [SerializeField] private Button exitButton;
        [SerializeField] private MenuCursorController mainCursor;

        [Header("Play panel tlacitka")]
        [SerializeField] private Button storyButton;
        [SerializeField] private Button neverEndingButton;
        [SerializeField] private Button playerVsCpuButton;
        [SerializeField] private Button playerVsPlayerButton;
        [SerializeField] private Button networkButton;
        [SerializeField] private Button playBackButton;

        [Header("Options panel")]
        [Tooltip("Vyberove tlacitko FPS (stejne jako ostatni prepinace hodnot). Pri zapnutem VSyncu se zasedne.")]
        [SerializeField] private Button fpsButton;
        [SerializeField] private Button optionsBackButton;
        /// <summary>
        /// After a yes in the confirmation dialog, HandleResetProgressButton calls
        /// PersistenceManager.ResetStoryProgress. None of the per-tab or all-settings resets touch
        /// story progress.
        /// </summary>
        [Tooltip("Tlacitko 'RESET PROGRESS' v Options - vynuluje Story postup i cely hracuv inventar (napr. odemcenou ultimatu).")]
        [SerializeField] private Button resetProgressButton;
        [SerializeField] private Button musicMuteButton;
        [SerializeField] private TextMeshProUGUI musicMuteButtonText;
        [SerializeField] private Button soundMuteButton;
        [SerializeField] private TextMeshProUGUI soundMuteButtonText;
        [SerializeField] private Button fullscreenButton;
        [SerializeField] private TextMeshProUGUI fullscreenButtonText;
        [SerializeField] private Button languageToggleButton;
        [SerializeField] private TextMeshProUGUI languageToggleButtonText;
        /// <summary>
        /// Cursor for the whole options panel. RebuildOptionsCursorEntries rebuilds its entries one
        /// frame after a tab change and gives it a stepProvider, so left and right on a registered
        /// option button go through StepOption.
        /// </summary>
        [SerializeField] private MenuCursorController optionsCursor;

        /// <summary>
        /// Tab buttons are matched to tab groups by index. HandleOptionsTabKeys wraps by the number
        /// of groups, and HandleOptionsTabClick activates only the group at the chosen index.
        /// </summary>
        [Header("Options - Taby (DIKY ZA NAPAD!)")]
        [Tooltip("3 tlacitka v poradi GAME, DISPLAY, SOUND.")]
        [SerializeField] private Button[] optionsTabButtons;
        [Tooltip("Kontejnery zalozek ve STEJNEM poradi jako optionsTabButtons - jen jeden je vzdy aktivni.")]
        [SerializeField] private GameObject[] optionsTabGroups;

        /// <summary>
        /// The slider listeners are added in Awake. RefreshOptionsUIFromSettings sets the sliders
        /// with SetValueWithoutNotify, so reloading values does not run the handlers, previews or
        /// mute syncing.
        /// </summary>
        [Header("Options - Sound tab")]
        [SerializeField] private Button speakerModeButton;
        [SerializeField] private Button muteInBackgroundButton;
        [SerializeField] private Slider masterVolumeSlider;
        [SerializeField] private Slider musicVolumeSlider;
        [SerializeField] private Slider sfxVolumeSlider;
        [SerializeField] private Slider speechVolumeSlider;
        [Tooltip("Maly MUTE prepinac vedle prislusneho slideru (nahrada za puvodni velka MUSIC/SOUND ON-OFF tlacitka).")]
        [SerializeField] private Button masterMuteButton;
        [SerializeField] private Button speechMuteButton;

        /// <summary>
        /// Display tab controls. Resolution, window mode, monitor and FPS are stepped values; run
        /// in background and VSync are two-value toggles.
        /// </summary>
        [Header("Options - Display tab")]
        [SerializeField] private Button runInBackgroundButton;
        [SerializeField] private Button resolutionButton;
        [SerializeField] private Button vsyncButton;
        [SerializeField] private Button monitorButton;
        [SerializeField] private Slider brightnessSlider;
        /// <summary>
        /// HandleBrightnessChanged and ApplyLoadedVisualSettings set this overlay's alpha to 1
        /// minus the brightness. A brightness of 0.8 gives alpha 0.2, and a brightness of 1 makes
        /// the overlay fully transparent.
        /// </summary>
        [Tooltip("Cerny pretisknuty overlay pres cely Canvas - alpha 0 = normalni jas, alpha 1 = uplna tma.")]
        [SerializeField] private Image brightnessOverlay;

        /// <summary>
        /// Each VHS slider is wired in Awake by BindVhsSlider, which stores
        /// OptionsState.EncodeStrength(value, fallback) as an int in the matching SETTINGS_VHS_
        /// field. Each slider has its own fallback.
        /// </summary>
        [Header("Options - Graphics tab (VHS, 14.10.)")]
        [Tooltip("VHS EFEKT: zapnuto/vypnuto (viz MelvaRex.ScreenEffects.VhsEffect).")]
        [SerializeField] private Button vhsButton;
        [SerializeField] private Slider vhsColorSlider;
        [SerializeField] private Slider vhsNoiseSlider;
        [SerializeField] private Slider vhsTrackingSlider;
        [SerializeField] private Slider vhsFadeSlider;
        [Tooltip("(14.10.) Scanlines zvlast: sila, tloustka a rolujici pruh.")]
        [SerializeField] private Slider vhsScanlinesSlider;
        [SerializeField] private Slider vhsScanThicknessSlider;
        [SerializeField] private Slider vhsRollSlider;
        [SerializeField] private Button resetGraphicsDefaultsButton;

        /// <summary>
        /// Game tab toggles. Each one flips a Model flag or consent state and then rewrites its own
        /// button label with the on or off text.
        /// </summary>
        [Header("Options - Game tab")]
        [Tooltip("Vypinani letajiciho pozadi (hvezdy/vlocky). Barva pozadi se morfuje dal - vypinaji se jen letajici sprity.")]
        [SerializeField] private Button flyingBackgroundButton;
        [Tooltip("Vypinani namluvenych hlasek protivnika. Netyka se hudby ani zvuku.")]
        [SerializeField] private Button opponentVoicesButton;
        [SerializeField] private Button dialogSpeedButton;
        [Tooltip("Dialog se odmackne sam, jakmile postava domluvi (stejne jako pri prehravani zaznamu). Vychozi je vypnuto.")]
        [SerializeField] private Button autoDialogsButton;
        [Tooltip("Souhlas s anonymnimi statistikami (viz MelvaRex.Stats.GameStats). Na totez se hra pta pri prvnim vstupu do menu.")]
        [SerializeField] private Button statsButton;
        [Tooltip("Prepinac vlastni/systemovy kurzor mysi (viz MelvaRex.UI.CustomCursor).")]
        [SerializeField] private Button cursorModeButton;
        [Tooltip("Prepinac rezimu ovladani: automaticky / klavesnice+mys / ovladac (viz MelvaRex.Controls.KeyBinds).")]
        [SerializeField] private Button inputModeButton;

        [Header("Options - Controls tab (DIKY ZA NAPAD!)")]
        [Tooltip("Napoveda 'Stiskni klavesu... (DEL = zrusit vazbu, ESC = zrusit)' - viditelna jen behem cekani na stisk.")]
        [SerializeField] private GameObject rebindHint;
        /// <summary>
        /// The language at snapshot time, the fingerprint string of all option fields, and the
        /// language the player has picked but not yet applied. LanguageIndex, the fingerprint and
        /// the speech preview read the pending language, so a new choice counts as a change before
        /// anything is switched.
        /// </summary>
        private string _optionsSnapshotLanguage;
        private string _optionsSnapshotFingerprint;
        private string _pendingLanguage;

        [Header("Options - Reset to Default tlacitka (DIKY ZA NAPAD!)")]
        [SerializeField] private Button resetGameDefaultsButton;
        [SerializeField] private Button resetDisplayDefaultsButton;
        [SerializeField] private Button resetSoundDefaultsButton;
        [SerializeField] private Button resetControlsDefaultsButton;
        [Tooltip("Uplne dole v Options - po potvrzeni provede VSECHNY 4 tabove RESET TO DEFAULT akce najednou. Netyka se Story postupu (ten ma vlastni RESET PROGRESS tlacitko/potvrzeni).")]
        [SerializeField] private Button resetAllDefaultsButton;
        [Tooltip("Ulozi VSECHNA aktualni nastaveni na disk a zustane v Options (na rozdil od Back, ktery po ulozeni odejde).")]
        [SerializeField] private Button optionsSaveButton;
        /// <summary>
        /// Rebuilds the options cursor one frame later, after HandleOptionsTabClick has switched
        /// the tab groups' active states, so the rebuild sees the new tab's controls.
        /// </summary>
        private System.Collections.IEnumerator RebuildOptionsCursorNextFrame()
        {
            yield return null;
            RebuildOptionsCursorEntries();
        }
        /// <summary>
        /// Remembered cursor target per tab index. RememberOptionsCursor fills it, and
        /// RebuildOptionsCursorEntries restores it when a tab is shown again.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, Selectable>
            _optionsCursorPositions = new Dictionary<int, Selectable>();
        /// <summary>
        /// Tab index that the cursor entries were last built for. A value of -1, set when leaving
        /// options, makes the next rebuild count as a tab change and restore the remembered
        /// position.
        /// </summary>
        private int _optionsCursorTab = -1;
        /// <summary>
        /// Maps each rebind slot button to its action and 1-based slot. TickClearSlot and
        /// RefreshRebindFullName use it to learn what the cursor is on, and
        /// RebuildOptionsCursorEntries does not register these buttons as stepped options.
        /// </summary>
        private System.Collections.Generic.Dictionary<UnityEngine.UI.Button, (MelvaRex.Controls.InputActionId action, int slot)>
            _rebindSlotButtons = new Dictionary<Button, (MelvaRex.Controls.InputActionId action, int slot)>();
        /// <summary>
        /// Group headers and row labels paired with localization keys. RefreshRebindRowLabels
        /// re-reads the keys, so language changes reach them.
        /// </summary>
        private List<(TMPro.TMP_Text label, string key)>
            _rebindLabelTexts = new List<(TMPro.TMP_Text, string)>();
        /// <summary>
        /// Display widgets for each action and 1-based slot: text, glyph image and key-cap image.
        /// RefreshRebindRowLabels fills them from the scheme being edited.
        /// </summary>
        private List<(
                MelvaRex.Controls.InputActionId action,
                int slot,
                TMPro.TMP_Text text,
                UnityEngine.UI.Image glyph,
                UnityEngine.UI.Image keyCap)
            >
            _rebindSlotTexts = new List<(
                    MelvaRex.Controls.InputActionId,
                    int,
                    TMPro.TMP_Text,
                    UnityEngine.UI.Image,
                    UnityEngine.UI.Image)
            >();
        /// <summary>
        /// Preview timestamps start far in the past, so the first slider move is not blocked by the
        /// 0.3 second throttle.
        /// </summary>
        private float _lastSfxPreviewTime = -999f;
        private float _lastSpeechPreviewTime = -999f;
        /// <summary>
        /// Reused list that RefreshDisplays fills from Screen.GetDisplayLayout; callers receive
        /// this same list instance.
        /// </summary>
        private readonly List<DisplayInfo> _displays = new();
        private int _resolutionIndex;
        /// <summary>
        /// Distinct width and height pairs built by BuildResolutionList; _resolutionIndex points
        /// into this array.
        /// </summary>
        private (int width, int height)[] _resolutions;
        private MenuType currentMenuType;
        /// <summary>
        /// Rebind wait state. The waiting index is the InputActionId being rebound, or -1 when
        /// idle. The slot is 1-based. Armed becomes true once no input is held, and armedAt is when
        /// the pad timeout starts counting. shownSeconds is the last countdown value drawn, and the
        /// conflict holds the action that already owns a rejected value.
        /// </summary>
        private int _rebindWaitingIndex = -1;
        private int _rebindWaitingSlot = 1;
        private bool _rebindArmed;
        private float _rebindArmedAt;
        private int _rebindShownSeconds = -1;
        private MelvaRex.Controls.InputActionId? _rebindConflict;

        /// <summary>
        /// Rebind rows are either placed in the scene under rebindRowsContainer or built from these
        /// prefabs by BuildRebindRows.
        /// </summary>
        [Header("Ovladani - prefaby radku (uprav je, zmena plati vsude)")]
        [Tooltip("Prefab jednoho radku vazby (popisek + policka). Musi mit komponentu RebindRowWidgets.")]
        [SerializeField] private GameObject rebindRowPrefab;
        [Tooltip("Prefab nadpisu skupiny (MENU / HRA).")]
        [SerializeField] private GameObject rebindGroupHeaderPrefab;
        [Tooltip("Kam se radky skladaji - objekt ve scene s VerticalLayoutGroup.")]
        [SerializeField] private RectTransform rebindRowsContainer;
        [Tooltip("Tlacitko prepinani schematu (klavesnice+mys / ovladac) - ve scene, ne v kodu.")]
        [SerializeField] private Button rebindSchemeSwitchButton;
        /// <summary>
        /// Seconds after arming before a gamepad rebind wait cancels itself. TryApplyRebind resets
        /// the arm time after a rejected press, so the countdown starts again.
        /// </summary>
        [Tooltip("Za kolik sekund se samo zrusi cekani na tlacitko OVLADACE pri bindovani (ovladac nema volne tlacitko na zruseni - kazde muze hrac chtit nabindovat).")]
        [SerializeField] private float rebindPadTimeout = 5f;
        /// <summary>
        /// Set once BuildRebindRows has run, so later InitOptions calls do not duplicate rows.
        /// </summary>
        private bool _rebindRowsBuilt;

        /// <summary>
        /// Shows the full name of the binding under the cursor; RefreshRebindFullName rewrites it
        /// every frame, but only when the text changes.
        /// </summary>
        [Tooltip("Radek v zalozce OVLADANI, kde se vypisuje plny nazev vazby pod kurzorem.")]
        [SerializeField] private TMP_Text rebindFullNameText;
        /// <summary>
        /// Shown beside the full name only when MenuDelete has a binding, so the clear-slot hint
        /// appears only when it can be used.
        /// </summary>
        [SerializeField] private GameObject rebindClearHint;
        [SerializeField] private GameObject rebindCancelHint;
        /// <summary>
        /// On a gamepad, pressing the MenuCancel pad control may mean either binding that control
        /// or cancelling. It becomes a candidate: releasing it before RebindCancelHoldSeconds binds
        /// it, and holding it that long cancels the wait.
        /// </summary>
        private bool _rebindCancelCandidate;
        private float _rebindCancelStarted;
        private int _rebindCancelBinding;
        private const float RebindCancelHoldSeconds = 0.75f;
        /// <summary>
        /// Scheme shown and edited on the controls tab. It is separate from KeyBinds.ActiveScheme,
        /// can be flipped with the scheme switch button, and is reset to the active scheme when the
        /// controls tab is entered.
        /// </summary>
        private MelvaRex.Controls.InputScheme _rebindScheme;
        /// <summary>
        /// Options panel CanvasGroup whose blocksRaycasts is turned off during a rebind wait, and
        /// its earlier value, which CancelRebindWait restores.
        /// </summary>
        private CanvasGroup _rebindRaycastGroup;
        private bool _rebindBlocksRaycasts;
        private int _activeOptionsTab;
        /// <summary>
        /// Plays the slider previews; PreviewSourceUsable requires it to be assigned and active and
        /// enabled.
        /// </summary>
        [SerializeField] private AudioSource previewAudioSource;
        /// <summary>
        /// Open quit dialog, kept so a second exit request does not open another one.
        /// </summary>
        private MelvaRex.UI.Dialog.DialogInterface _exitDialog;
        /// <summary>
        /// Idle-time handler on the controls tab. When MenuDelete is pressed while the cursor is on
        /// a slot button, that slot of the edited scheme is cleared and the row labels are redrawn.
        /// The cursor is read from the MenuCursorController on optionsPanel itself.
        /// </summary>
        private void TickClearSlot()
        {
            var group = ControlsGroupObject;
            if (group == null || !group.activeInHierarchy || optionsPanel == null)
            {
                return;
            }
            if (!MelvaRex.Controls.KeyBinds.WasPressed(
                    MelvaRex.Controls.InputActionId.MenuDelete,
                    MelvaRex.Controls.KeyBinds.InputContext.Screen))
            {
                return;
            }
            var controller = optionsPanel.GetComponent<MenuCursorController>();
            var current = controller != null ? controller.CurrentButton : null;
            if (current == null || !_rebindSlotButtons.TryGetValue(current, out var slot))
            {
                return;
            }
            MelvaRex.Controls.KeyBinds.ClearSlot(_rebindScheme, slot.action, slot.slot);
            if (MelvaRex.Utils.Singleton<MelvaRex.UI.UiSfx>.Instance != null)
            {
                MelvaRex.Utils.Singleton<MelvaRex.UI.UiSfx>.Instance.PlayClick();
            }
            RefreshRebindRowLabels();
        }
        /// <summary>
        /// Per-frame order: lock wobble, the full-name line, tab switching keys, then either idle
        /// slot clearing or the rebind wait. HandleOptionsTabKeys already returns while waiting, so
        /// tabs cannot change mid-rebind.
        /// </summary>
        private void Update()
        {
            base.Update();
            TickLockWobble();
            RefreshRebindFullName();

            HandleOptionsTabKeys();

            if (_rebindWaitingIndex < 0)
            {
                TickClearSlot();
                return;
            }

            // Arming waits until nothing is held, so the submit press or click that started the
            // wait is not captured as the new binding. While any input stays down, the frame ends
            // here.
            if (!_rebindArmed)
            {
                if (MelvaRex.Controls.KeyBinds.AnythingHeld())
                {
                    return;
                }
                _rebindArmed = true;
                _rebindArmedAt = Time.unscaledTime;
            }

            // Escape cancels the wait for both schemes. It is checked before the keyboard scan
            // below, so Escape itself can never be bound from this loop.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                CancelRebindWait();
                return;
            }

            if (_rebindScheme == MelvaRex.Controls.InputScheme.Gamepad)
            {
                // Candidate handling: a pad disconnect cancels; releasing the cancel control
                // before the hold time binds it as a normal value; holding it for
                // RebindCancelHoldSeconds (0.75 s) cancels.
                if (_rebindCancelCandidate)
                {
                    if (!MelvaRex.Controls.KeyBinds.GamepadConnected)
                    {
                        CancelRebindWait();
                        return;
                    }
                    if (!MelvaRex.Controls.KeyBinds.IsBindingHeld(_rebindCancelBinding))
                    {
                        _rebindCancelCandidate = false;
                        TryApplyRebind(_rebindCancelBinding);
                        return;
                    }
                    if (Time.unscaledTime - _rebindCancelStarted >= RebindCancelHoldSeconds)
                    {
                        CancelRebindWait();
                    }
                    return;
                }
                // ReadPressedPadControl returns -1 when no pad control was pressed this frame.
                var pressed = MelvaRex.Controls.KeyBinds.ReadPressedPadControl();
                if (pressed != -1)
                {
                    if (pressed == _rebindCancelBinding)
                    {
                        _rebindCancelCandidate = true;
                        _rebindCancelStarted = Time.unscaledTime;
                        return;
                    }
                    TryApplyRebind(pressed);
                    return;
                }
                // Countdown. With a 5 second timeout, armed 1.2 s ago, remaining is 3.8 and
                // CeilToInt gives 4. The hint is redrawn only when that whole-second value
                // changes, and the wait cancels once remaining reaches 0.
                var remaining = rebindPadTimeout - (Time.unscaledTime - _rebindArmedAt);
                if (remaining <= 0f)
                {
                    CancelRebindWait();
                    return;
                }
                var seconds = Mathf.CeilToInt(remaining);
                if (seconds != _rebindShownSeconds)
                {
                    _rebindShownSeconds = seconds;
                    ShowRebindHint(_rebindWaitingIndex, _rebindWaitingSlot, _rebindConflict);
                }
                return;
            }

            // Keyboard scheme: the first key found pressed, in allKeys order, is tried, with its
            // Key enum value as the binding.
            if (keyboard != null)
            {
                foreach (var key in keyboard.allKeys)
                {
                    if (key.wasPressedThisFrame)
                    {
                        TryApplyRebind((int)key.keyCode);
                        return;
                    }
                }
            }
            // The left button is stored as KeyBinds.MouseEncodingBase itself.
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    TryApplyRebind(MelvaRex.Controls.KeyBinds.MouseEncodingBase);
                    return;
                }
                // Right and middle mouse buttons are passed as their own fixed negative codes,
                // next to KeyBinds.MouseEncodingBase for the left button. These values must match
                // what KeyBinds stores for mouse buttons.
                if (mouse.rightButton.wasPressedThisFrame)
                {
                    TryApplyRebind(-1001);
                    return;
                }
                if (mouse.middleButton.wasPressedThisFrame)
                {
                    TryApplyRebind(-1002);
                    return;
                }
            }
        }
        /// <summary>
        /// Applies a captured value. If KeyBinds.Set accepts it, the wait ends. If not, the action
        /// already using that value is looked up and shown as a conflict, and the wait is disarmed
        /// and the countdown reset, so the player must release everything before the next attempt.
        /// </summary>
        private void TryApplyRebind(int value)
        {
            if (SetKeybind(_rebindWaitingIndex, _rebindWaitingSlot, value))
            {
                CancelRebindWait();
                return;
            }
            var conflict = MelvaRex.Controls.KeyBinds.FindConflict(
                _rebindScheme,
                (MelvaRex.Controls.InputActionId)_rebindWaitingIndex,
                value);
            ShowRebindHint(_rebindWaitingIndex, _rebindWaitingSlot, conflict);
            _rebindConflict = conflict;
            _rebindArmed = false;
            _rebindArmedAt = Time.unscaledTime;
            _rebindShownSeconds = -1;
        }
        /// <summary>
        /// Builds "action name · slot: full label" for the slot button under the options cursor.
        /// The text is empty while a rebind wait runs or when the controls tab is hidden. The clear
        /// hint checks MenuDelete slots 1 and 2 of KeyBinds.ActiveScheme, not of the scheme being
        /// edited.
        /// </summary>
        private void RefreshRebindFullName()
        {
            if (rebindFullNameText == null)
            {
                return;
            }
            var label = "";
            var group = ControlsGroupObject;
            if (_rebindWaitingIndex < 0 && group != null && group.activeInHierarchy && optionsPanel != null)
            {
                var controller = optionsPanel.GetComponent<MenuCursorController>();
                var current = controller != null ? controller.CurrentButton : null;
                if (current != null && _rebindSlotButtons.TryGetValue(current, out var bound))
                {
                    var localization = Utils.Singleton<LocalizationManager>.Instance;
                    var binding = MelvaRex.Controls.KeyBinds.Get(_rebindScheme, bound.action, bound.slot);
                    label = localization.Get(MelvaRex.Controls.KeyBinds.NameKey(bound.action)) + " · " + bound.slot + ": " + Val(MelvaRex.Controls.KeyBinds.FullLabel(binding));
                }
            }
            if (rebindFullNameText.text != label)
            {
                rebindFullNameText.text = label;
            }
            if (rebindClearHint != null)
            {
                rebindClearHint.SetActive(
                    !string.IsNullOrEmpty(label)
                    && (!MelvaRex.Controls.KeyBinds.IsUnset(
                            MelvaRex.Controls.KeyBinds.Get(
                                MelvaRex.Controls.KeyBinds.ActiveScheme,
                                MelvaRex.Controls.InputActionId.MenuDelete,
                                1))
                        || !MelvaRex.Controls.KeyBinds.IsUnset(
                            MelvaRex.Controls.KeyBinds.Get(
                                MelvaRex.Controls.KeyBinds.ActiveScheme,
                                MelvaRex.Controls.InputActionId.MenuDelete,
                                2))));
            }
        }
        /// <summary>
        /// Flips the edited scheme between keyboard-and-mouse and gamepad. Any pending wait is
        /// cancelled first so it cannot apply to the other scheme. Then the switch label, rows and
        /// arrows are redrawn.
        /// </summary>
        private void ToggleRebindScheme()
        {
            _rebindScheme = _rebindScheme == MelvaRex.Controls.InputScheme.KeyboardMouse
                ? MelvaRex.Controls.InputScheme.Gamepad
                : MelvaRex.Controls.InputScheme.KeyboardMouse;
            CancelRebindWait();
            RefreshSchemeSwitchText();
            RefreshRebindRowLabels();
            RefreshOptionArrows();
        }
        /// <summary>
        /// Label for the scheme switch. For the gamepad scheme it appends the missing-pad text when
        /// no pad is connected, or the pad kind in brackets when the kind is not Generic.
        /// </summary>
        private void RefreshSchemeSwitchText()
        {
            if (rebindSchemeSwitchButton == null)
            {
                return;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            var text = rebindSchemeSwitchButton.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                return;
            }
            var label = localization.Get(MelvaRex.Controls.KeyBinds.SchemeKey(_rebindScheme));
            if (_rebindScheme == MelvaRex.Controls.InputScheme.Gamepad)
            {
                if (!MelvaRex.Controls.KeyBinds.GamepadConnected)
                {
                    label = label + " " + localization.Get("controls.pad_missing");
                }
                else
                {
                    var kind = MelvaRex.Controls.KeyBinds.ConnectedPadKind;
                    if (kind != MelvaRex.Controls.KeyBinds.PadKind.Generic)
                    {
                        label = label + " (" + localization.Get(MelvaRex.Controls.KeyBinds.PadKindKey(kind)) + ")";
                    }
                }
            }
            text.text = localization.Get("controls.scheme", new ValueTuple<string, string>("scheme", Val(label)));
        }
        /// <summary>
        /// Finds the options tab group that contains rebindRowsContainer by scanning
        /// optionsTabGroups on each access. Returns null if no group contains it, and several
        /// checks use that to tell whether the controls tab is the one shown.
        /// </summary>
        private GameObject ControlsGroupObject
        {
            get
            {
                if (optionsTabGroups == null || rebindRowsContainer == null)
                {
                    return null;
                }
                foreach (var group in optionsTabGroups)
                {
                    if (group != null && rebindRowsContainer.IsChildOf(group.transform))
                    {
                        return group;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Builds the rebind rows once. If the container already holds RebindRowWidgets rows from
        /// the scene, they are wired as they are and only actions without a row get one from the
        /// prefab. Otherwise every row is built from prefabs under group headers.
        /// </summary>
        private void BuildRebindRows()
        {
            if (_rebindRowsBuilt)
            {
                return;
            }
            if (rebindRowsContainer == null || rebindRowPrefab == null)
            {
                UnityEngine.Debug.LogWarning(
                    "[MainMenuScreen] Zalozka OVLADANI nema prirazeny prefab radku nebo kontejner - radky se nepostavi. Doplnit v Inspectoru: Rebind Row Prefab + Rebind Rows Container.");
                return;
            }
            _rebindSlotTexts.Clear();
            _rebindLabelTexts.Clear();
            var existing = rebindRowsContainer.GetComponentsInChildren<MelvaRex.UI.RebindRowWidgets>(true);
            if (existing != null && existing.Length > 0)
            {
                var covered = new System.Collections.Generic.HashSet<MelvaRex.Controls.InputActionId>();
                foreach (var row in existing)
                {
                    BindRebindRow(row.action, row);
                    covered.Add(row.action);
                }
                foreach (MelvaRex.Controls.InputActionId action in System.Enum.GetValues(typeof(MelvaRex.Controls.InputActionId)))
                {
                    if (covered.Contains(action))
                    {
                        continue;
                    }
                    // A missing action's row goes after the last scene row whose action name
                    // shares its first four characters. For example, a missing MenuDelete lands
                    // after the last "Menu" row. With no match it is added at the end of the
                    // container.
                    var prefix = action.ToString().Substring(0, 4);
                    Transform parent = rebindRowsContainer;
                    int siblingIndex = -1;
                    foreach (var row in existing)
                    {
                        if (row.action.ToString().StartsWith(prefix, System.StringComparison.Ordinal))
                        {
                            parent = row.transform.parent;
                            siblingIndex = row.transform.GetSiblingIndex() + 1;
                        }
                    }
                    var instance = UnityEngine.Object.Instantiate(rebindRowPrefab, parent);
                    instance.name = "Row_" + action;
                    if (siblingIndex >= 0)
                    {
                        instance.transform.SetSiblingIndex(siblingIndex);
                    }
                    var widgets = instance.GetComponent<MelvaRex.UI.RebindRowWidgets>();
                    if (widgets == null)
                    {
                        continue;
                    }
                    widgets.action = action;
                    BindRebindRow(action, widgets);
                    UnityEngine.Debug.LogWarning(
                        "[MainMenuScreen] Akce " + action + " nema ve scene radek v zalozce OVLADANI - doplnil jsem ho z prefabu. Pridej ho do sceny (" + rebindRowsContainer.name + "/Row_" + action + ").");
                }
                if (rebindHint != null)
                {
                    rebindHint.SetActive(false);
                }
                _rebindRowsBuilt = true;
                RefreshSchemeSwitchText();
                RefreshRebindRowLabels();
                return;
            }
            // Generated layout: each group gets a header whose text follows the key, then a row
            // for each action whose name starts with the second value. An action starting with
            // neither "Menu" nor "Game" gets no row on this path.
            var groups = new (string key, string fallback)[]
            {
                ("controls.group_menu", "Menu"),
                ("controls.group_game", "Game"),
            };
            foreach (var group in groups)
            {
                if (rebindGroupHeaderPrefab != null)
                {
                    var header = UnityEngine.Object.Instantiate(rebindGroupHeaderPrefab, rebindRowsContainer);
                    header.name = "Header_" + group.key;
                    var text = header.GetComponentInChildren<TMPro.TMP_Text>(true);
                    if (text != null)
                    {
                        _rebindLabelTexts.Add((text, group.key));
                    }
                }
                foreach (MelvaRex.Controls.InputActionId action in System.Enum.GetValues(typeof(MelvaRex.Controls.InputActionId)))
                {
                    if (!action.ToString().StartsWith(group.fallback, System.StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var instance = UnityEngine.Object.Instantiate(rebindRowPrefab, rebindRowsContainer);
                    instance.name = "Row_" + action;
                    var widgets = instance.GetComponent<MelvaRex.UI.RebindRowWidgets>();
                    if (widgets == null)
                    {
                        UnityEngine.Debug.LogWarning(
                            "[MainMenuScreen] Prefab radku vazby nema komponentu RebindRowWidgets - radek se neda naplnit.");
                        continue;
                    }
                    widgets.action = action;
                    BindRebindRow(action, widgets);
                }
            }
            if (rebindHint != null)
            {
                rebindHint.SetActive(false);
            }
            _rebindRowsBuilt = true;
            RefreshSchemeSwitchText();
            RefreshRebindRowLabels();
        }
        /// <summary>
        /// Wires each slot button of a row to start a rebind of that action and 1-based slot. Slots
        /// beyond KeyBinds.SlotCount are ignored even if the prefab has more.
        /// </summary>
        private void BindRebindRow(MelvaRex.Controls.InputActionId action, MelvaRex.UI.RebindRowWidgets row)
        {
            // Nothing is registered for a null row, so neither its label nor its slots appear in
            // the lookup tables.
            if (row == null)
            {
                return;
            }
            if (row.label != null)
            {
                _rebindLabelTexts.Add((row.label, MelvaRex.Controls.KeyBinds.NameKey(action)));
            }
            // Uses the smaller of the row's slot count and KeyBinds.SlotCount.
            var slotCount = Mathf.Min(row.SlotCount, MelvaRex.Controls.KeyBinds.SlotCount);
            for (var slotIndex = 0; slotIndex < slotCount; slotIndex++)
            {
                var capturedAction = (int)action;
                var capturedSlot = slotIndex + 1;
                var button = row.Slot(slotIndex);
                if (button != null)
                {
                    var item = button.GetComponent<MenuCursorItem>();
                    if (item == null)
                    {
                        item = button.gameObject.AddComponent<MenuCursorItem>();
                    }
                    item.highlightButtonWithLabel = true;
                    var glyph = row.SlotGlyph(slotIndex);
                    if (glyph != null)
                    {
                        // Adds the glyph and key cap to the cursor item's extra highlight graphics
                        // without duplicates, so wiring the same button again does not grow the
                        // array.
                        var also = new System.Collections.Generic.List<UnityEngine.UI.Graphic>(item.alsoHighlight ?? System.Array.Empty<UnityEngine.UI.Graphic>());
                        if (!also.Contains(glyph))
                        {
                            also.Add(glyph);
                        }
                        var keyCap = row.SlotKeyCap(slotIndex);
                        if (keyCap != null && !also.Contains(keyCap))
                        {
                            also.Add(keyCap);
                        }
                        item.alsoHighlight = also.ToArray();
                    }
                    // Existing listeners are cleared so each slot button starts exactly one
                    // rebind; the lambda captures the per-iteration copies, not the loop variable.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() => StartRebindWait(capturedAction, capturedSlot));
                    _rebindSlotButtons[button] = (action, capturedSlot);
                }
                var slotText = row.SlotText(slotIndex);
                var slotGlyph = row.SlotGlyph(slotIndex);
                if (slotText != null || slotGlyph != null)
                {
                    // Slot widgets are registered even when the slot has no button, so labels stay
                    // current for display-only slots.
                    _rebindSlotTexts.Add((action, slotIndex + 1, slotText, slotGlyph, row.SlotKeyCap(slotIndex)));
                }
            }
        }
        /// <summary>
        /// Redraws each slot from the edited scheme. With the gamepad scheme, an InputGlyphs sprite
        /// replaces the text when both sprite and image exist, and the key cap is hidden. With the
        /// keyboard scheme the glyph is default (no sprite), so ShortLabel text shows over the key
        /// cap. Header and row names are re-localized afterwards, and this is skipped if
        /// LocalizationManager is missing.
        /// </summary>
        private void RefreshRebindRowLabels()
        {
            for (var i = 0; i < _rebindSlotTexts.Count; i++)
            {
                var (action, slot, text, glyphImage, keyCap) = _rebindSlotTexts[i];
                var value = MelvaRex.Controls.KeyBinds.Get(_rebindScheme, action, slot);
                MelvaRex.Controls.InputGlyph glyph = _rebindScheme == MelvaRex.Controls.InputScheme.Gamepad
                    ? MelvaRex.Controls.InputGlyphs.For(value)
                    : default;
                var sprite = glyph.sprite;
                if (glyphImage != null)
                {
                    glyphImage.sprite = sprite;
                    glyphImage.enabled = sprite != null;
                    if (sprite != null)
                    {
                        glyphImage.color = glyph.color;
                    }
                    glyphImage.preserveAspect = true;
                }
                if (keyCap != null)
                {
                    keyCap.enabled = _rebindScheme != MelvaRex.Controls.InputScheme.Gamepad;
                }
                if (text != null)
                {
                    var drawnAsGlyph = sprite != null && glyphImage != null;
                    text.enabled = !drawnAsGlyph;
                    if (!drawnAsGlyph)
                    {
                        text.text = Val(_rebindScheme == MelvaRex.Controls.InputScheme.KeyboardMouse
                            ? MelvaRex.Controls.KeyBinds.ShortLabel(value)
                            : MelvaRex.Controls.KeyBinds.Label(_rebindScheme, action, slot));
                    }
                }
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (localization == null)
            {
                return;
            }
            for (var i = 0; i < _rebindLabelTexts.Count; i++)
            {
                var (label, key) = _rebindLabelTexts[i];
                if (label != null)
                {
                    label.text = localization.Get(key);
                }
            }
        }
        /// <summary>
        /// Starts waiting for input for an action and slot. KeyBinds.IsRebinding is a shared flag,
        /// so a second wait cannot start while one is running. Raycasts on the options panel are
        /// turned off during the wait, so mouse clicks reach the capture code instead of pressing
        /// other buttons.
        /// </summary>
        private void StartRebindWait(int index, int slot)
        {
            if (MelvaRex.Controls.KeyBinds.IsRebinding)
            {
                return;
            }
            _rebindWaitingIndex = index;
            _rebindWaitingSlot = slot;
            MelvaRex.Controls.KeyBinds.IsRebinding = true;
            _rebindCancelCandidate = false;
            _rebindRaycastGroup = optionsPanel != null
                ? optionsPanel.GetComponent<CanvasGroup>()
                : null;
            if (_rebindRaycastGroup != null)
            {
                _rebindBlocksRaycasts = _rebindRaycastGroup.blocksRaycasts;
                _rebindRaycastGroup.blocksRaycasts = false;
            }
            _rebindArmed = false;
            _rebindArmedAt = Time.unscaledTime;
            _rebindShownSeconds = -1;
            _rebindConflict = null;
            ShowRebindHint(index, slot, null);
        }
        /// <summary>
        /// Shows the prompt and also sets _rebindCancelBinding, which Update compares pad presses
        /// against. On a pad that is the first MenuCancel pad binding; on the keyboard it is
        /// Escape. The seconds value is the last countdown shown, or the timeout rounded up, which
        /// is 5 for 5 seconds. If the value collides with another action, the conflict text names
        /// that action.
        /// </summary>
        private void ShowRebindHint(int index, int slot, MelvaRex.Controls.InputActionId? taken)
        {
            if (rebindHint == null)
            {
                return;
            }
            rebindHint.SetActive(true);
            var text = rebindHint.GetComponent<TextMeshProUGUI>();
            if (text == null)
            {
                return;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            var action = localization.Get(MelvaRex.Controls.KeyBinds.NameKey((MelvaRex.Controls.InputActionId)index));
            var padScheme = _rebindScheme == MelvaRex.Controls.InputScheme.Gamepad;
            _rebindCancelBinding = padScheme ? RebindPadCancelBinding() : (int)UnityEngine.InputSystem.Key.Escape;
            if (rebindCancelHint != null)
            {
                rebindCancelHint.GetComponentInChildren<MelvaRex.Controls.InputHint>(true).SetBinding(_rebindCancelBinding);
                var cancelText = rebindCancelHint.GetComponentInChildren<MelvaRex.UI.LocalizedText>(true);
                cancelText.key = padScheme ? "controls.cancel_hold" : "controls.cancel";
                cancelText.Refresh();
                rebindCancelHint.SetActive(true);
            }
            var seconds = _rebindShownSeconds > 0 ? _rebindShownSeconds : Mathf.CeilToInt(rebindPadTimeout);
            if (!taken.HasValue)
            {
                text.text = padScheme
                    ? localization.Get("controls.rebind_hint_pad",
                        new ValueTuple<string, string>("action", action),
                        new ValueTuple<string, string>("slot", slot.ToString()),
                        new ValueTuple<string, string>("seconds", seconds.ToString()))
                    : localization.Get("controls.rebind_hint",
                        new ValueTuple<string, string>("action", action),
                        new ValueTuple<string, string>("slot", slot.ToString()));
                return;
            }
            text.text = localization.Get(padScheme ? "controls.rebind_conflict_pad" : "controls.rebind_conflict",
                new ValueTuple<string, string>("action", action),
                new ValueTuple<string, string>("slot", slot.ToString()),
                new ValueTuple<string, string>("seconds", seconds.ToString()),
                new ValueTuple<string, string>("taken", localization.Get(MelvaRex.Controls.KeyBinds.NameKey(taken.Value))));
        }
        /// <summary>
        /// Unsubscribing before subscribing keeps exactly one handler attached even if OnEnable
        /// runs twice without OnDisable.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            MelvaRex.Controls.KeyBinds.SchemeChanged -= HandleSchemeChanged;
            MelvaRex.Controls.KeyBinds.SchemeChanged += HandleSchemeChanged;
        }
        /// <summary>
        /// Redraws everything that depends on the input scheme. It returns early when
        /// LocalizationManager does not exist yet, because the label methods read it.
        /// </summary>
        private void HandleSchemeChanged(MelvaRex.Controls.InputScheme scheme)
        {
            if (Utils.Singleton<LocalizationManager>.Instance == null)
            {
                return;
            }
            UpdateInputModeText();
            RefreshSchemeSwitchText();
            RefreshRebindRowLabels();
        }
        /// <summary>
        /// A disabled menu must not leave a wait half open: the wait is cancelled, which restores
        /// raycasts, and the shared rebinding flag is cleared in every case.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            MelvaRex.Controls.KeyBinds.SchemeChanged -= HandleSchemeChanged;
            if (_rebindWaitingIndex >= 0)
            {
                CancelRebindWait();
            }
            MelvaRex.Controls.KeyBinds.IsRebinding = false;
        }
        /// <summary>
        /// Ends a wait and restores UI and input state. Calling it while idle only rewrites the
        /// same values, so the many callers do not need to check first.
        /// </summary>
        private void CancelRebindWait()
        {
            _rebindCancelCandidate = false;
            if (rebindCancelHint != null)
            {
                rebindCancelHint.SetActive(false);
            }
            if (_rebindRaycastGroup != null)
            {
                _rebindRaycastGroup.blocksRaycasts = _rebindBlocksRaycasts;
            }
            _rebindRaycastGroup = null;
            _rebindWaitingIndex = -1;
            _rebindConflict = null;
            MelvaRex.Controls.KeyBinds.IsRebinding = false;
            if (rebindHint != null)
            {
                rebindHint.SetActive(false);
            }
        }
        /// <summary>
        /// Finds the gamepad control used as cancel during pad rebinding: the first slot of
        /// MenuCancel that holds a pad binding. If no slot holds one, it uses pad control 0.
        /// </summary>
        private int RebindPadCancelBinding()
        {
            for (var slot = 1; slot <= MelvaRex.Controls.KeyBinds.SlotCount; slot++)
            {
                var binding = MelvaRex.Controls.KeyBinds.Get(MelvaRex.Controls.InputScheme.Gamepad,
                    MelvaRex.Controls.InputActionId.MenuCancel, slot);
                if (MelvaRex.Controls.KeyBinds.IsPad(binding))
                {
                    return binding;
                }
            }
            return MelvaRex.Controls.KeyBinds.EncodePad(0);
        }
        /// <summary>
        /// Returns KeyBinds.Set's result; on false nothing is redrawn and TryApplyRebind treats the
        /// value as taken.
        /// </summary>
        private bool SetKeybind(int index, int slot, int value)
        {
            if (!MelvaRex.Controls.KeyBinds.Set(_rebindScheme, (MelvaRex.Controls.InputActionId)index, slot, value))
            {
                return false;
            }
            RefreshRebindRowLabels();
            return true;
        }
        /// <summary>
        /// Tab switching by input, active only in OPTIONS and outside a rebind wait. The index
        /// wraps: with 3 tabs, tab 0 and delta -1 give ((0 - 1) % 3 + 3) % 3 = 2. The tab button's
        /// onClick is invoked when present, so the normal click path runs.
        /// </summary>
        private void HandleOptionsTabKeys()
        {
            if (currentMenuType != MenuType.OPTIONS)
            {
                return;
            }
            if (_rebindWaitingIndex >= 0)
            {
                return;
            }
            if (!MelvaRex.Controls.KeyBinds.Allows(MelvaRex.Controls.KeyBinds.InputContext.Screen))
            {
                return;
            }
            if (optionsTabGroups == null || optionsTabGroups.Length == 0)
            {
                return;
            }
            var delta = MelvaRex.Controls.KeyBinds.TabSwitchDelta(MelvaRex.Controls.KeyBinds.InputContext.Screen);
            if (delta == 0)
            {
                return;
            }
            var count = optionsTabGroups.Length;
            var next = ((_activeOptionsTab + delta) % count + count) % count;
            var nextButton = optionsTabButtons != null && next < optionsTabButtons.Length ? optionsTabButtons[next] : null;
            if (nextButton != null)
            {
                nextButton.onClick.Invoke();
            }
            else
            {
                HandleOptionsTabClick(next);
            }
        }
        /// <summary>
        /// Stores the cursor target only when the cursor entries belong to the active tab, so a
        /// control from another tab is never saved under this one.
        /// </summary>
        private void RememberOptionsCursor()
        {
            if (optionsCursor != null && _optionsCursorTab == _activeOptionsTab && optionsCursor.CurrentControl != null)
            {
                _optionsCursorPositions[_activeOptionsTab] = optionsCursor.CurrentControl;
            }
        }
        /// <summary>
        /// Builds the options cursor for the active tab. Grid navigation is on for the controls
        /// tab. The step provider returns a stepper only for registered option buttons and null for
        /// others. A remembered position is restored only on a real tab change, so rebuilding the
        /// same tab keeps the current selection. The cursor is then told to ignore the mouse until
        /// it moves.
        /// </summary>
        private void RebuildOptionsCursorEntries()
        {
            if (optionsCursor == null || optionsPanel == null || optionsTabGroups == null)
            {
                return;
            }
            if (!optionsPanel.activeInHierarchy || !optionsCursor.isActiveAndEnabled)
            {
                return;
            }
            if (_activeOptionsTab < 0 || _activeOptionsTab >= optionsTabGroups.Length)
            {
                return;
            }
            optionsCursor.gridNavigation = optionsTabGroups[_activeOptionsTab] == ControlsGroupObject;
            if (optionsCursor.gridNavigation)
            {
                RefreshRebindScrollLayout();
            }
            optionsCursor.stepProvider = (Button button) =>
            {
                if (!_optionValues.ContainsKey(button))
                {
                    return null;
                }
                return (int direction) => StepOption(button, direction);
            };
            optionsCursor.BuildFromContainers(new Transform[] { optionsPanel.transform });
            if (_optionsCursorTab != _activeOptionsTab)
            {
                _optionsCursorTab = _activeOptionsTab;
                optionsCursor.SetEntries(optionsCursor.entries);
                if (_optionsCursorPositions.TryGetValue(_activeOptionsTab, out var remembered))
                {
                    optionsCursor.SetIndexTo(remembered, false);
                }
            }
            optionsCursor.IgnoreMouseUntilMoved();
        }
        /// <summary>
        /// Forces the controls scroll view's layout to be rebuilt now, so the content height is
        /// current. The scrollbar is shown only when the content is more than half a unit taller
        /// than the viewport.
        /// </summary>
        private void RefreshRebindScrollLayout()
        {
            var scrollRect = ControlsGroupObject != null ? ControlsGroupObject.GetComponentInChildren<ScrollRect>() : null;
            if (scrollRect == null || scrollRect.content == null || scrollRect.viewport == null)
            {
                return;
            }
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.transform as RectTransform);
            scrollRect.Rebuild(CanvasUpdate.Prelayout);
            scrollRect.Rebuild(CanvasUpdate.PostLayout);
            if (scrollRect.verticalScrollbar != null)
            {
                scrollRect.verticalScrollbar.gameObject.SetActive(
                    scrollRect.content.rect.height > scrollRect.viewport.rect.height + 0.5f);
            }
        }
        /// <summary>
        /// The cursor for the old tab must be remembered before _activeOptionsTab changes. Entering
        /// the controls tab cancels any wait and resets the edited scheme to the active one. The
        /// cursor rebuild is deferred one frame, and tab button colors are then updated for every
        /// tab.
        /// </summary>
        private void HandleOptionsTabClick(int index)
        {
            RememberOptionsCursor();
            if (optionsTabGroups != null && index >= 0 && index < optionsTabGroups.Length && optionsTabGroups[index] == ControlsGroupObject)
            {
                CancelRebindWait();
                _rebindScheme = MelvaRex.Controls.KeyBinds.ActiveScheme;
                RefreshSchemeSwitchText();
                RefreshRebindRowLabels();
                RefreshOptionArrows();
            }
            _activeOptionsTab = index;
            if (optionsTabGroups == null)
            {
                return;
            }
            for (var i = 0; i < optionsTabGroups.Length; i++)
            {
                optionsTabGroups[i].SetActive(i == index);
            }
            if (optionsPanel != null && optionsPanel.activeInHierarchy && optionsTabGroups[index] == ControlsGroupObject)
            {
                RefreshRebindScrollLayout();
            }
            if (optionsCursor != null)
            {
                StartCoroutine(RebuildOptionsCursorNextFrame());
            }
            if (optionsTabButtons != null)
            {
                for (var i = 0; i < optionsTabButtons.Length; i++)
                {
                    var active = i == index;
                    var image = optionsTabButtons[i].GetComponent<Image>();
                    if (image != null)
                    {
                        image.color = active ? ActiveTabColor : InactiveTabColor;
                    }
                    var label = optionsTabButtons[i].GetComponentInChildren<TMP_Text>();
                    if (label != null)
                    {
                        var wave = label.GetComponent<WaveText>();
                        if (wave != null) wave.SetHighlightOffColor(active ? ActiveTabTextColor : InactiveTabTextColor);
                        label.color = active ? ActiveTabTextColor : InactiveTabTextColor;
                    }
                }
            }
        }
        /// <summary>
        /// Sends master volume to the audio system when one exists, otherwise straight to
        /// AudioListener.volume. The master mute label reads AudioListener.volume, so it is
        /// refreshed here too.
        /// </summary>
        private void HandleMasterVolumeChanged(float v)
        {
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.SetMasterVolume(v);
            }
            else
            {
                AudioListener.volume = v;
            }
            UpdateVolumeLabel(masterVolumeSlider, "options.master");
            UpdateMasterMuteText();
            PlayVolumePreviewSfx();
        }
        /// <summary>
        /// Music volume also drives the automatic mute: see SyncMuteWithSlider.
        /// </summary>
        private void HandleMusicVolumeChanged(float v)
        {
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.SetMusicVolume(v);
            }
            UpdateVolumeLabel(musicVolumeSlider, "options.music");
            SyncMuteWithSlider(v, Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_MUSIC, SetMusicMuted, ref _musicMutedByZero);
        }
        private void HandleSfxVolumeChanged(float v)
        {
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.SetSfxVolume(v);
            }
            UpdateVolumeLabel(sfxVolumeSlider, "options.sfx");
            SyncMuteWithSlider(v, Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SOUND, SetSfxMuted, ref _sfxMutedByZero);
            PlayVolumePreviewSfx();
        }
        /// <summary>
        /// SFX preview plays at most once per 0.3 unscaled seconds, at the saved SFX volume.
        /// </summary>
        private void PlayVolumePreviewSfx()
        {
            if (Time.unscaledTime - _lastSfxPreviewTime < 0.3f)
            {
                return;
            }
            _lastSfxPreviewTime = Time.unscaledTime;
            if (!PreviewSourceUsable())
            {
                return;
            }
            // Stejny zvuk, jakym si hra hraje kurzor - hlasitost slideru.
            var game = FindAnyObjectByType<NumberMatrixGame>(FindObjectsInactive.Include);
            // No sound plays without a NumberMatrixGame holding a cursor move clip.
            if (game == null || game.cursorMoveSound == null)
            {
                return;
            }
            previewAudioSource.PlayOneShot(game.cursorMoveSound, Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_SFX_VOLUME);
        }
        private bool PreviewSourceUsable()
        {
            return previewAudioSource != null && previewAudioSource.isActiveAndEnabled;
        }
        /// <summary>
        /// Speech preview in the pending language, throttled to one per 0.3 s. If that language's
        /// audio is not ready, it is requested and this preview is skipped. Clips are searched
        /// folder by folder, then file by file; each file is tried in the preferred language and
        /// then under "en", and the first clip found is used.
        /// </summary>
        private void PlayVolumePreviewSpeech()
        {
            if (Time.unscaledTime - _lastSpeechPreviewTime < 0.3f)
            {
                return;
            }
            _lastSpeechPreviewTime = Time.unscaledTime;
            if (!PreviewSourceUsable())
            {
                return;
            }
            var preferred = _pendingLanguage ?? Utils.Singleton<LocalizationManager>.Instance.CurrentLanguage;
            if (!AudioStartupWarmup.IsLanguageReady(preferred))
            {
                AudioStartupWarmup.RequestLanguage(preferred);
                return;
            }
            string[] characterFolders = { "BABY", "CLOWN", "QUEEN" };
            string[] speechFiles = { "letsplay", "my", "take", "your" };
            AudioClip clip = null;
            foreach (var folder in characterFolders)
            {
                foreach (var file in speechFiles)
                {
                    clip = Resources.Load<AudioClip>("Speech/" + preferred + "/" + folder + "/" + file);
                    if (clip == null && preferred != "en")
                    {
                        clip = Resources.Load<AudioClip>("Speech/en/" + folder + "/" + file);
                    }
                    if (clip != null)
                    {
                        break;
                    }
                }
                if (clip != null)
                {
                    break;
                }
            }
            if (clip == null)
            {
                return;
            }
            // Stops the previous preview so repeated slider moves do not layer voice lines.
            previewAudioSource.Stop();
            previewAudioSource.PlayOneShot(clip, Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_SPEECH_VOLUME);
        }
        private void HandleSpeechVolumeChanged(float v)
        {
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.SetSpeechVolume(v);
            }
            UpdateVolumeLabel(speechVolumeSlider, "options.speech");
            SyncMuteWithSlider(v, Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SPEECH, SetSpeechMuted, ref _speechMutedByZero);
            PlayVolumePreviewSpeech();
        }
        /// <summary>
        /// Writes "label: N%" into the slider's child named Label; a value of 0.456 becomes "46%".
        /// Brightness and the VHS sliders reuse it, so their values also show as percentages.
        /// </summary>
        private void UpdateVolumeLabel(Slider slider, string locKey)
        {
            if (slider == null)
            {
                return;
            }
            var label = slider.transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
            if (label == null)
            {
                return;
            }
            var percent = Mathf.RoundToInt(slider.value * 100f) + "%";
            label.text = Utils.Singleton<LocalizationManager>.Instance.Get(locKey, new ValueTuple<string, string>("value", Val(percent)));
        }
        /// <summary>
        /// Flips the flying background flag and applies it through OptionsState at once; it is
        /// persisted only when settings are saved.
        /// </summary>
        private void HandleFlyingBackgroundToggle()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_FLYING_BACKGROUND_OFF = !data.SETTINGS_FLYING_BACKGROUND_OFF;
            ApplyFlyingBackgroundSetting();
            UpdateFlyingBackgroundText();
        }
        private void ApplyFlyingBackgroundSetting()
        {
            OptionsState.ApplyFlyingBackground();
        }
        private void UpdateFlyingBackgroundText()
        {
            if (flyingBackgroundButton == null)
            {
                return;
            }
            var text = flyingBackgroundButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (text != null)
            {
                text.text = localization.Get("options.flying_background",
                    new ValueTuple<string, string>("state", Val(OptionsState.FlyingBackgroundEnabled ? localization.Get("common.on") : localization.Get("common.off"))));
            }
        }
        /// <summary>
        /// Flips auto-advance of dialogs in the Model; the label reads it back through
        /// OptionsState.
        /// </summary>
        private void HandleAutoDialogsToggle()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_AUTO_DIALOGS = !data.SETTINGS_AUTO_DIALOGS;
            UpdateAutoDialogsText();
        }
        private void UpdateAutoDialogsText()
        {
            if (autoDialogsButton == null)
            {
                return;
            }
            var text = autoDialogsButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (text != null)
            {
                text.text = localization.Get("options.auto_dialogs",
                    new ValueTuple<string, string>("state", Val(OptionsState.AutoAdvanceDialogsEnabled ? localization.Get("common.on") : localization.Get("common.off"))));
            }
        }
        /// <summary>
        /// Grants consent unless it is currently Granted; any other state, including one not yet
        /// answered, becomes granted.
        /// </summary>
        private void HandleStatsToggle()
        {
            MelvaRex.Stats.GameStats.SetConsent(
                MelvaRex.Stats.GameStats.CurrentConsent != MelvaRex.Stats.GameStats.Consent.Granted,
                false);
            UpdateStatsText();
        }
        private void UpdateStatsText()
        {
            if (statsButton == null)
            {
                return;
            }
            var text = statsButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            var granted = MelvaRex.Stats.GameStats.CurrentConsent == MelvaRex.Stats.GameStats.Consent.Granted;
            if (text != null)
            {
                text.text = localization.Get("options.stats",
                    new ValueTuple<string, string>("state", Val(granted ? localization.Get("common.on") : localization.Get("common.off"))));
            }
        }
        /// <summary>
        /// Runs once per screen instance, after the entrance animation. It waits 0.6 s of real
        /// time, then for any screen transition and open dialog to finish. In a demo the intro is
        /// marked shown and saved before it opens, so it is not shown again even if the game quits
        /// mid-dialog. The consent question follows through the dialog's callback.
        /// </summary>
        private IEnumerator ShowFirstVisitDialogsRoutine()
        {
            if (_firstVisitDialogsChecked)
            {
                yield break;
            }
            _firstVisitDialogsChecked = true;
            yield return new WaitForSecondsRealtime(0.6f);
            while (Utils.Singleton<ScreenManager>.Instance != null && Utils.Singleton<ScreenManager>.Instance.IsTransitioning)
            {
                yield return null;
            }
            while (Utils.Singleton<DialogManager>.Instance != null && Utils.Singleton<DialogManager>.Instance.GetCurrentDialog() != null)
            {
                yield return null;
            }
            var data = Utils.Singleton<PersistenceManager>.Instance != null
                ? Utils.Singleton<PersistenceManager>.Instance.Model
                : null;
            if (data == null)
            {
                yield break;
            }
            if (MelvaRex.Init.IsDemoVersion && !data.DEMO_INTRO_SHOWN)
            {
                data.DEMO_INTRO_SHOWN = true;
                Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.GAME);
                Utils.Singleton<DialogManager>.Instance.ShowDemoStartDialog(AskStatsConsentIfNeeded);
            }
            else
            {
                AskStatsConsentIfNeeded();
            }
        }
        /// <summary>
        /// Asks for statistics consent only when GameStats says the question is still needed; the
        /// answer is stored and the options label refreshed.
        /// </summary>
        private void AskStatsConsentIfNeeded()
        {
            if (!MelvaRex.Stats.GameStats.NeedsConsentQuestion)
            {
                return;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            Utils.Singleton<DialogManager>.Instance.ShowSystemYesNoDialog(
                localization.Get("stats.consent_message"),
                localization.Get("stats.consent_yes"),
                localization.Get("stats.consent_no"),
                (granted) =>
                {
                    MelvaRex.Stats.GameStats.SetConsent(granted, true);
                    UpdateStatsText();
                },
                false,
                false,
                localization.Get("stats.consent_title")
            );
        }
        private void HandleOpponentVoicesToggle()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_OPPONENT_VOICES_OFF = !data.SETTINGS_OPPONENT_VOICES_OFF;
            UpdateOpponentVoicesText();
        }
        private void UpdateOpponentVoicesText()
        {
            if (opponentVoicesButton == null)
            {
                return;
            }
            var text = opponentVoicesButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (text != null)
            {
                text.text = localization.Get("options.opponent_voices",
                    new ValueTuple<string, string>("state", Val(OptionsState.OpponentVoicesEnabled ? localization.Get("common.on") : localization.Get("common.off"))));
            }
        }
        /// <summary>
        /// Flips Application.runInBackground and stores the new value, so the Model and the runtime
        /// agree.
        /// </summary>
        private void HandleRunInBackgroundToggle()
        {
            var enabled = !Application.runInBackground;
            Application.runInBackground = enabled;
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_RUN_IN_BACKGROUND = enabled;
            UpdateRunInBackgroundText();
        }
        private void UpdateRunInBackgroundText()
        {
            var text = runInBackgroundButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (text != null)
            {
                text.text = localization.Get("options.run_in_background",
                    new ValueTuple<string, string>("state", Val(Application.runInBackground ? localization.Get("common.on") : localization.Get("common.off"))));
            }
        }
        /// <summary>
        /// Clamps the index to the resolution list, which is built first if empty. The size is
        /// applied in the current fullscreen mode and stored in the Model.
        /// </summary>
        private void SetResolutionIndex(int index)
        {
            if (_resolutions == null || _resolutions.Length == 0)
            {
                BuildResolutionList();
            }
            _resolutionIndex = Mathf.Clamp(index, 0, _resolutions.Length - 1);
            var resolution = _resolutions[_resolutionIndex];
            UnityEngine.Screen.SetResolution(resolution.width, resolution.height, UnityEngine.Screen.fullScreenMode);
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_RESOLUTION_WIDTH = resolution.width;
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_RESOLUTION_HEIGHT = resolution.height;
            UpdateResolutionText();
        }
        /// <summary>
        /// Flips vSyncCount between 0 and 1 and stores it; UpdateVSyncText also refreshes the FPS
        /// button's interactable state.
        /// </summary>
        private void HandleVSyncToggle()
        {
            QualitySettings.vSyncCount = QualitySettings.vSyncCount == 0 ? 1 : 0;
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VSYNC_COUNT = QualitySettings.vSyncCount;
            UpdateVSyncText();
        }
        private void RefreshFpsAvailability()
        {
            if (fpsButton == null)
            {
                return;
            }
            fpsButton.interactable = QualitySettings.vSyncCount == 0;
        }
        private void UpdateVSyncText()
        {
            RefreshFpsAvailability();
            var text = vsyncButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (text != null)
            {
                text.text = localization.Get("options.vsync",
                    new ValueTuple<string, string>("state", Val(QualitySettings.vSyncCount > 0 ? localization.Get("common.on") : localization.Get("common.off"))));
            }
        }
        /// <summary>
        /// Refills the shared display list on every call, so the count is current after monitors
        /// are added or removed.
        /// </summary>
        private List<DisplayInfo> RefreshDisplays()
        {
            _displays.Clear();
            UnityEngine.Screen.GetDisplayLayout(_displays);
            return _displays;
        }
        /// <summary>
        /// Clamps to the known displays, with the count kept at least 1 so the range stays valid.
        /// With no displays found, index 0 is saved and the window is not moved. Otherwise the main
        /// window moves to the chosen display's origin.
        /// </summary>
        private void SetMonitorIndex(int index)
        {
            var displays = RefreshDisplays();
            var count = Mathf.Max(1, displays.Count);
            var clamped = Mathf.Clamp(index, 0, count - 1);
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MONITOR_INDEX = clamped;
            if (clamped < displays.Count)
            {
                var display = displays[clamped];
                UnityEngine.Screen.MoveMainWindowTo(ref display, Vector2Int.zero);
            }
            UpdateMonitorText();
        }
        /// <summary>
        /// Shows the saved monitor by its display name, or by its 1-based number when the name is
        /// empty, so saved index 1 without a name shows "2".
        /// </summary>
        private void UpdateMonitorText()
        {
            var displays = RefreshDisplays();
            var count = Mathf.Max(1, displays.Count);
            var saved = Mathf.Clamp(Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MONITOR_INDEX, 0, count - 1);
            var name = saved < displays.Count && !string.IsNullOrEmpty(displays[saved].name) ? displays[saved].name : (saved + 1).ToString();
            var text = monitorButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = Utils.Singleton<LocalizationManager>.Instance.Get("options.monitor",
                    new ValueTuple<string, string>("index", Val(name)),
                    new ValueTuple<string, string>("count", Mathf.Max(1, displays.Count).ToString()));
            }
        }
        /// <summary>
        /// Restores the overlay from the saved brightness clamped to 0..1; a saved 1.3 counts as 1,
        /// giving alpha 0.
        /// </summary>
        public void ApplyLoadedVisualSettings()
        {
            if (brightnessOverlay == null)
            {
                return;
            }
            var c = brightnessOverlay.color;
            c.a = 1f - Mathf.Clamp01(Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_BRIGHTNESS);
            brightnessOverlay.color = c;
        }
        private void HandleBrightnessChanged(float v)
        {
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_BRIGHTNESS = v;
            if (brightnessOverlay != null)
            {
                var c = brightnessOverlay.color;
                c.a = 1f - v;
                brightnessOverlay.color = c;
            }
            UpdateVolumeLabel(brightnessSlider, "options.brightness");
        }
        /// <summary>
        /// Position of the resolved speaker mode among the available modes; a mode not in the list
        /// gives 0.
        /// </summary>
        private int SpeakerModeIndex()
        {
            var available = SpeakerModeOptions.Available;
            var mode = SpeakerModeOptions.Resolve(
                Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_SPEAKER_MODE);
            return Mathf.Max(0, available.IndexOf(mode));
        }
        /// <summary>
        /// Ignored when no speaker modes are available; otherwise the index is clamped before the
        /// mode is applied and stored.
        /// </summary>
        private void SetSpeakerModeIndex(int index)
        {
            var available = SpeakerModeOptions.Available;
            if (available.Count == 0)
            {
                return;
            }
            ApplySpeakerMode(available[Mathf.Clamp(index, 0, available.Count - 1)]);
        }
        private void ApplySpeakerMode(AudioSpeakerMode next)
        {
            SpeakerModeOptions.Apply(next);
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_SPEAKER_MODE = (int)next;
            UpdateSpeakerModeText();
        }
        /// <summary>
        /// When the saved mode is automatic, the resolved mode's label is wrapped in the automatic
        /// text before the final label is built.
        /// </summary>
        private void UpdateSpeakerModeText()
        {
            var raw = Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_SPEAKER_MODE;
            var resolved = SpeakerModeOptions.Label(SpeakerModeOptions.Resolve(raw));
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (SpeakerModeOptions.IsAuto(raw))
            {
                resolved = localization.Get("options.speaker_auto",
                    new ValueTuple<string, string>("mode", resolved));
            }
            var text = speakerModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = localization.Get("options.speaker", new ValueTuple<string, string>("mode", Val(resolved)));
            }
        }
        /// <summary>
        /// BackgroundAudioMute.Refresh applies the flipped flag at once.
        /// </summary>
        private void HandleMuteInBackgroundToggle()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_MUTE_IN_BACKGROUND = !data.SETTINGS_MUTE_IN_BACKGROUND;
            BackgroundAudioMute.Refresh();
            UpdateMuteInBackgroundText();
        }
        private void UpdateMuteInBackgroundText()
        {
            if (muteInBackgroundButton == null)
            {
                return;
            }
            TMPro.TextMeshProUGUI text = muteInBackgroundButton.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            LocalizationManager localization = Utils.Singleton<LocalizationManager>.Instance;
            if (text != null)
            {
                text.text = localization.Get("options.mute_in_background",
                    new ValueTuple<string, string>("state", Val(localization.Get(Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_IN_BACKGROUND ? "common.on" : "common.off"))));
            }
        }
        private void UpdateResolutionText()
        {
            if (_resolutions == null || _resolutions.Length == 0)
            {
                BuildResolutionList();
            }
            var resolution = _resolutions[_resolutionIndex];
            var text = resolutionButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = Utils.Singleton<LocalizationManager>.Instance.Get("options.resolution",
                    new ValueTuple<string, string>("w", Val(resolution.width.ToString())),
                    new ValueTuple<string, string>("h", Val(resolution.height.ToString())));
            }
        }
        /// <summary>
        /// Screen.resolutions can list the same size more than once, for example at different
        /// refresh rates, so duplicates are dropped while first-seen order is kept. With no entries
        /// the current window size is used. The index points at the current window size, or 0 if
        /// that size is absent.
        /// </summary>
        private void BuildResolutionList()
        {
            var seen = new HashSet<(int, int)>();
            var list = new List<(int, int)>();
            foreach (var r in UnityEngine.Screen.resolutions)
            {
                var key = (r.width, r.height);
                if (seen.Add(key))
                {
                    list.Add(key);
                }
            }
            if (list.Count == 0)
            {
                list.Add((UnityEngine.Screen.width, UnityEngine.Screen.height));
            }
            _resolutions = list.ToArray();
            var current = (UnityEngine.Screen.width, UnityEngine.Screen.height);
            _resolutionIndex = Math.Max(0, Array.IndexOf(_resolutions, current));
        }
        /// <summary>
        /// Flips between instant and typed dialog text.
        /// </summary>
        private void HandleDialogSpeedToggle()
        {
            var next = !Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_DIALOG_INSTANT_TEXT;
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_DIALOG_INSTANT_TEXT = next;
            UpdateDialogSpeedText();
        }
        private void UpdateDialogSpeedText()
        {
            var text = dialogSpeedButton.GetComponentInChildren<TextMeshProUGUI>(true);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (text != null)
            {
                text.text = localization.Get("options.dialog_text",
                    new ValueTuple<string, string>("mode", Val(Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_DIALOG_INSTANT_TEXT
                        ? localization.Get("common.instant")
                        : localization.Get("common.typing"))));
            }
        }

        /// <summary>
        /// Index 0 is the system cursor and indexes 1 to StyleCount are the custom styles; with 3
        /// styles there are 4 choices.
        /// </summary>
        private int CursorModeCount()
        {
            return CustomCursor.StyleCount + 1; // + systemovy kurzor mysi
        }
        /// <summary>
        /// Maps the Model to a choice index. With the system cursor on, the result is 0; otherwise
        /// the clamped style plus 1, so style 2 gives 3.
        /// </summary>
        private int CursorModeIndex()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            int styles = CustomCursor.StyleCount;
            if (data.SETTINGS_SYSTEM_CURSOR)
            {
                return 0;
            }
            return Mathf.Clamp(data.SETTINGS_CURSOR_STYLE, 0, styles - 1) + 1;
        }
        /// <summary>
        /// Choosing 0 turns on the system cursor but keeps the stored style, so stepping back to a
        /// custom style starts from index 1.
        /// </summary>
        private void SetCursorModeIndex(int index)
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            index = Mathf.Clamp(index, 0, CursorModeCount() - 1);
            data.SETTINGS_SYSTEM_CURSOR = index == 0;
            if (index > 0)
            {
                data.SETTINGS_CURSOR_STYLE = index - 1;
            }
            CustomCursor.Refresh();
            UpdateCursorModeText();
        }

        /// <summary>
        /// Order in which the input mode stepper offers the modes.
        /// </summary>
        private static readonly MelvaRex.Controls.InputMode[] InputModeOrder =
        {
            MelvaRex.Controls.InputMode.Auto,
            MelvaRex.Controls.InputMode.KeyboardMouse,
            MelvaRex.Controls.InputMode.Gamepad,
        };

        private int InputModeIndex()
        {
            return Mathf.Max(0, Array.IndexOf(InputModeOrder, MelvaRex.Controls.KeyBinds.Mode));
        }
        /// <summary>
        /// NotifySchemeChanged raises KeyBinds.SchemeChanged, which reaches HandleSchemeChanged
        /// here and any other subscriber.
        /// </summary>
        private void SetInputModeIndex(int index)
        {
            MelvaRex.Controls.KeyBinds.Mode = InputModeOrder[Mathf.Clamp(index, 0, InputModeOrder.Length - 1)];
            MelvaRex.Controls.KeyBinds.NotifySchemeChanged();
            UpdateInputModeText();
        }
        /// <summary>
        /// In Auto mode the label gets a second line naming the scheme currently in use.
        /// </summary>
        private void UpdateInputModeText()
        {
            if (inputModeButton == null)
            {
                return;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            var text = inputModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text == null)
            {
                return;
            }
            var mode = MelvaRex.Controls.KeyBinds.Mode;
            var label = localization.Get(MelvaRex.Controls.KeyBinds.ModeKey(mode));
            if (mode == MelvaRex.Controls.InputMode.Auto)
            {
                label += "\n(" + localization.Get(
                    MelvaRex.Controls.KeyBinds.ActiveScheme == MelvaRex.Controls.InputScheme.Gamepad
                        ? "controls.scheme_gamepad_short"
                        : "controls.scheme_keyboard_short") + ")";
            }
            text.text = localization.Get("options.input_mode",
                new ValueTuple<string, string>("mode", Val(label)));
        }
        /// <summary>
        /// The system cursor uses its own text; otherwise the style is clamped before its
        /// localization key is looked up.
        /// </summary>
        private void UpdateCursorModeText()
        {
            if (cursorModeButton == null)
            {
                return;
            }
            var text = cursorModeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text == null)
            {
                return;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            string name;
            if (data.SETTINGS_SYSTEM_CURSOR)
            {
                name = localization.Get("options.cursor_system");
            }
            else
            {
                var index = Mathf.Clamp(data.SETTINGS_CURSOR_STYLE, 0, CustomCursor.StyleCount - 1);
                name = localization.Get(CustomCursor.StyleLocKeys[index]);
            }
            text.text = localization.Get("options.cursor",
                new ValueTuple<string, string>("mode", Val(name)));
        }
        /// <summary>
        /// Records the settings state that Back compares against and that Discard restores. List
        /// values are cloned so later edits to the live lists do not change the snapshot. The
        /// pending language is reset to the current one before the fingerprint is taken.
        /// </summary>
        private void SnapshotOptionsState()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            _optionsSnapshotValues.Clear();
            foreach (var field in OptionFields)
            {
                _optionsSnapshotValues[field] = CopyOptionValue(field.GetValue(data));
            }
            _optionsSnapshotLanguage = Utils.Singleton<LocalizationManager>.Instance.CurrentLanguage;
            _pendingLanguage = _optionsSnapshotLanguage;
            _optionsSnapshotFingerprint = OptionsFingerprint();
        }
        /// <summary>
        /// Snapshot value per Model field, restored by RevertOptionsToSnapshot through reflection.
        /// </summary>
        private readonly Dictionary<System.Reflection.FieldInfo, object> _optionsSnapshotValues = new Dictionary<System.Reflection.FieldInfo, object>();
        private static System.Reflection.FieldInfo[] _optionFields;
        /// <summary>
        /// Reflection list of the Model's public instance fields whose names start with SETTINGS_
        /// or KEYBIND. It is built on first use and cached in a static.
        /// </summary>
        private static System.Reflection.FieldInfo[] OptionFields
        {
            get
            {
                if (_optionFields == null)
                {
                    var list = new List<System.Reflection.FieldInfo>();
                    foreach (var field in typeof(PersistenceManager.DataModel).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        if (field.Name.StartsWith("SETTINGS_") || field.Name.StartsWith("KEYBIND"))
                        {
                            list.Add(field);
                        }
                    }
                    _optionFields = list.ToArray();
                }
                return _optionFields;
            }
        }
        /// <summary>
        /// Only List&lt;int&gt; is cloned; any other value is returned unchanged.
        /// </summary>
        private static object CopyOptionValue(object value)
        {
            if (value is List<int> list)
            {
                return new List<int>(list);
            }
            return value;
        }
        /// <summary>
        /// Builds a comparable text form of all option fields, as "NAME=value;" per field, followed
        /// by LANGUAGE and the pending language. Floats are written with three decimals in
        /// invariant culture, so slider moves smaller than 0.0005 do not count as changes.
        /// </summary>
        private string OptionsFingerprint()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            var sb = new System.Text.StringBuilder();
            foreach (var field in OptionFields)
            {
                sb.Append(field.Name).Append('=');
                var value = field.GetValue(data);
                if (field.Name == "KEYBINDS" || field.Name == "KEYBINDS_PAD")
                {
                    var scheme = field.Name == "KEYBINDS_PAD"
                        ? MelvaRex.Controls.InputScheme.Gamepad
                        : MelvaRex.Controls.InputScheme.KeyboardMouse;
                    var list = value as List<int>;
                    // KEYBINDS and KEYBINDS_PAD are compared by effective binding for each action
                    // and 1-based slot. An entry past the list end reads as -1. A non-empty unset
                    // entry becomes that action's default, and anything still unset becomes
                    // EmptyBinding, so an entry and its default value give the same text.
                    for (var a = 0; a < MelvaRex.Controls.KeyBinds.ActionCount; a++)
                    {
                        for (var slot = 1; slot <= MelvaRex.Controls.KeyBinds.SlotCount; slot++)
                        {
                            // Flat list index for action a and 1-based slot. Example: with
                            // SlotCount 2, action 3 slot 2 gives 3*2+2-1 = 7.
                            var index = a * MelvaRex.Controls.KeyBinds.SlotCount + slot - 1;
                            var binding = list != null && index < list.Count ? list[index] : -1;
                            if (!MelvaRex.Controls.KeyBinds.IsEmpty(binding) && MelvaRex.Controls.KeyBinds.IsUnset(binding))
                            {
                                binding = MelvaRex.Controls.KeyBinds.Default(scheme, (MelvaRex.Controls.InputActionId)a, slot);
                            }
                            if (MelvaRex.Controls.KeyBinds.IsUnset(binding))
                            {
                                binding = MelvaRex.Controls.KeyBinds.EmptyBinding;
                            }
                            sb.Append(binding).Append(',');
                        }
                    }
                }
                else if (value is List<int> bindings)
                {
                    foreach (var b in bindings)
                    {
                        sb.Append(b).Append(',');
                    }
                }
                else if (value is float f)
                {
                    sb.Append(f.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                }
                sb.Append(';');
            }
            sb.Append("LANGUAGE=").Append(_pendingLanguage);
            return sb.ToString();
        }
        /// <summary>
        /// False when no snapshot exists yet, so Back leaves without a question.
        /// </summary>
        private bool OptionsChangedSinceSnapshot
        {
            get
            {
                return _optionsSnapshotFingerprint != null && _optionsSnapshotFingerprint != OptionsFingerprint();
            }
        }
        /// <summary>
        /// Writes every snapshot value back into the Model, then re-applies the runtime side
        /// effects: audio, background run, frame rate, cursor, scheme, consent and language choice.
        /// Window mode, resolution and monitor are re-applied only when they differ from the values
        /// before the revert, which avoids needless window changes. The settings section is saved
        /// at the end.
        /// </summary>
        private void RevertOptionsToSnapshot()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            var windowModeBefore = data.SETTINGS_WINDOW_MODE;
            var resolutionWidthBefore = data.SETTINGS_RESOLUTION_WIDTH;
            var resolutionHeightBefore = data.SETTINGS_RESOLUTION_HEIGHT;
            var monitorBefore = data.SETTINGS_MONITOR_INDEX;
            foreach (var pair in _optionsSnapshotValues)
            {
                pair.Key.SetValue(data, CopyOptionValue(pair.Value));
            }
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.LoadAndApplySavedSettings();
            }
            Application.runInBackground = data.SETTINGS_RUN_IN_BACKGROUND;
            fpsIndex = data.SETTINGS_FPS;
            MelvaRex.Init.SetTargetFrameRate(fpsIndex);
            if (data.SETTINGS_WINDOW_MODE != windowModeBefore)
            {
                UnityEngine.Screen.fullScreenMode = data.SETTINGS_WINDOW_MODE;
            }
            if (data.SETTINGS_RESOLUTION_WIDTH > 0 && data.SETTINGS_RESOLUTION_HEIGHT > 0)
            {
                if (data.SETTINGS_RESOLUTION_WIDTH != resolutionWidthBefore
                    || data.SETTINGS_RESOLUTION_HEIGHT != resolutionHeightBefore)
                {
                    UnityEngine.Screen.SetResolution(data.SETTINGS_RESOLUTION_WIDTH, data.SETTINGS_RESOLUTION_HEIGHT, UnityEngine.Screen.fullScreenMode);
                }
            }
            if (data.SETTINGS_MONITOR_INDEX != monitorBefore)
            {
                SetMonitorIndex(data.SETTINGS_MONITOR_INDEX);
            }
            ApplyFlyingBackgroundSetting();
            MelvaRex.UI.CustomCursor.Refresh();
            MelvaRex.Controls.KeyBinds.NotifySchemeChanged();
            MelvaRex.Stats.GameStats.ApplyConsentFromSettings();
            _pendingLanguage = _optionsSnapshotLanguage;
            RefreshOptionsUIFromSettings();
            UpdateFullscreenText();
            UpdateMasterMuteText();
            UpdateMusicMuteText();
            UpdateSoundMuteText();
            UpdateSpeechMuteText();
            UpdateLanguageText();
            RefreshSchemeSwitchText();
            RefreshRebindRowLabels();
            Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.SETTINGS);
        }
        /// <summary>
        /// True while a language change is loading. Save, Back, language stepping and the game
        /// reset are blocked meanwhile.
        /// </summary>
        private bool _languageApplyPending;
        /// <summary>
        /// Calls completed at once when the pending language is empty or already current. Otherwise
        /// it starts the load on the Init singleton, so the coroutine is not tied to this screen's
        /// object.
        /// </summary>
        private void ApplyPendingLanguageIfNeeded(Action completed)
        {
            if (_languageApplyPending)
            {
                return;
            }
            var language = _pendingLanguage;
            if (string.IsNullOrEmpty(language) || language == Utils.Singleton<LocalizationManager>.Instance.CurrentLanguage)
            {
                completed();
                return;
            }
            _languageApplyPending = true;
            Utils.Singleton<Init>.Instance.StartCoroutine(ApplyLanguageWhenPrepared(language, completed));
        }
        /// <summary>
        /// Requests the language's audio and waits while it loads. If it does not end up ready, the
        /// method stops without switching or calling completed. The finally block clears the
        /// pending flag on either exit.
        /// </summary>
        private IEnumerator ApplyLanguageWhenPrepared(string language, Action completed)
        {
            try
            {
                AudioStartupWarmup.RequestLanguage(language);
                while (AudioStartupWarmup.IsLanguageLoading(language))
                {
                    yield return null;
                }
                if (!AudioStartupWarmup.IsLanguageReady(language))
                {
                    yield break;
                }
                Utils.Singleton<LocalizationManager>.Instance.SetLanguage(language, true);
                completed();
            }
            finally
            {
                _languageApplyPending = false;
            }
        }
        /// <summary>
        /// Applies any pending language, saves settings and re-snapshots, so staying in options and
        /// pressing Back afterwards asks nothing.
        /// </summary>
        private void HandleOptionsSaveButton()
        {
            ApplyPendingLanguageIfNeeded(() =>
            {
                Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.SETTINGS);
                SnapshotOptionsState();
            });
        }
        /// <summary>
        /// Leaves options directly when nothing changed since the snapshot. Otherwise a Save,
        /// Discard or Cancel dialog opens. Save applies the language, saves and leaves; Discard
        /// reverts and leaves; Cancel only closes the dialog and stays.
        /// </summary>
        private void HandleOptionsBackButton()
        {
            if (_languageApplyPending)
            {
                return;
            }
            if (!OptionsChangedSinceSnapshot)
            {
                LeaveOptions();
                return;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            MelvaRex.UI.Dialog.DialogInterface dialog = null;
            dialog = Utils.Singleton<DialogManager>.Instance.ShowSystemYesNoCancelDialog(
                localization.Get("options.save_changes_question"),
                localization.Get("common.save"),
                localization.Get("common.discard"),
                localization.Get("dialog.button.cancel"),
                (result) =>
                {
                    Utils.Singleton<DialogManager>.Instance.CloseDialog(dialog);
                    switch (result)
                    {
                        case SystemDialogYesNoCancelPopup.Result.Yes:
                            ApplyPendingLanguageIfNeeded(() =>
                            {
                                Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.SETTINGS);
                                SnapshotOptionsState();
                                LeaveOptions();
                            });
                            break;
                        case SystemDialogYesNoCancelPopup.Result.No:
                            RevertOptionsToSnapshot();
                            LeaveOptions();
                            break;
                    }
                },
                localization.Get("options.save_changes_title"));
        }
        /// <summary>
        /// In overlay mode the callback is cleared before the overlay closes and is called last, so
        /// it runs once. In normal mode the main panel is shown.
        /// </summary>
        private void LeaveOptions()
        {
            if (_optionsOverlayClosed != null)
            {
                var notify = _optionsOverlayClosed;
                _optionsOverlayClosed = null;
                CloseOptionsOverlay();
                notify();
                return;
            }
            SwitchMenu(MenuType.MAIN);
        }
        /// <summary>
        /// Callback of the options overlay. Its non-null value is what makes LeaveOptions close the
        /// overlay instead of returning to the main panel.
        /// </summary>
        private Action _optionsOverlayClosed;
        /// <summary>
        /// Opens the options panel as an overlay: shows the screen, moves it to the last sibling so
        /// it draws on top, adds the backdrop, skips the fade, hides the menu panels and logo, then
        /// opens options, which also takes the snapshot.
        /// </summary>
        public void ShowOptionsOverlay(Action onClosed)
        {
            _optionsOverlayClosed = onClosed;
            Show();
            transform.SetAsLastSibling();
            BeginOptionsOverlayBackdrop();
            if (rootCanvasGroup != null)
            {
                rootCanvasGroup.alpha = 1f;
            }
            HideAllMenuPanelsInstantly();
            HandleOptionsButton();
        }
        /// <summary>
        /// Stops any panel switch, returns every panel to its rest position and alpha, turns them
        /// off, and hides the logo without animation.
        /// </summary>
        private void HideAllMenuPanelsInstantly()
        {
            if (_menuSwitchRoutine != null)
            {
                StopCoroutine(_menuSwitchRoutine);
                _menuSwitchRoutine = null;
            }
            foreach (MenuType menuType in Enum.GetValues(typeof(MenuType)))
            {
                var panel = PanelFor(menuType);
                if (panel != null)
                {
                    RestPanel(panel);
                    panel.SetActive(false);
                }
            }
            if (_logoRoutine != null)
            {
                StopCoroutine(_logoRoutine);
                _logoRoutine = null;
            }
            if (logoObject != null)
            {
                logoObject.SetActive(false);
            }
        }
        /// <summary>
        /// Name of the root-level star field borrowed for the overlay. It is reparented under this
        /// screen and returned to its remembered parent and sibling index afterwards.
        /// </summary>
        private const string OverlayStarsName = "StarFieldBackground2";
        private GameObject _overlayBackdrop;
        private Transform _borrowedStars;
        private Transform _borrowedStarsParent;
        private int _borrowedStarsIndex;
        /// <summary>
        /// Creates, once, a full-stretch image behind everything in the screen, colored like the
        /// camera background; it is recolored on each show. The borrowed star field is placed just
        /// after the backdrop, so it draws above it and below the panels, and
        /// SetPauseWithGame(false) is called on its StarField.
        /// </summary>
        private void BeginOptionsOverlayBackdrop()
        {
            if (_overlayBackdrop == null)
            {
                _overlayBackdrop = new GameObject("OptionsOverlayBackdrop", typeof(RectTransform));
                var rect = (RectTransform)_overlayBackdrop.transform;
                rect.SetParent(transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                var image = _overlayBackdrop.AddComponent<Image>();
                image.color = MenuBackgroundColor();
                image.raycastTarget = true;
            }
            var backdropImage = _overlayBackdrop.GetComponent<Image>();
            if (backdropImage != null)
            {
                backdropImage.color = MenuBackgroundColor();
            }
            _overlayBackdrop.SetActive(true);
            _overlayBackdrop.transform.SetAsFirstSibling();
            if (_borrowedStars == null)
            {
                var stars = transform.root.Find(OverlayStarsName);
                if (stars != null)
                {
                    _borrowedStars = stars;
                    _borrowedStarsParent = stars.parent;
                    _borrowedStarsIndex = stars.GetSiblingIndex();
                    stars.SetParent(transform, false);
                    stars.SetSiblingIndex(_overlayBackdrop.transform.GetSiblingIndex() + 1);
                    stars.gameObject.SetActive(true);
                    var field = stars.GetComponent<StarField>();
                    if (field != null)
                    {
                        field.SetPauseWithGame(false);
                    }
                }
            }
        }
        /// <summary>
        /// Opaque copy of the main camera's background color, or a fixed fallback color when there
        /// is no main camera.
        /// </summary>
        private static Color MenuBackgroundColor()
        {
            var cam = Camera.main;
            if (cam == null)
            {
                return new Color(0.192f, 0.302f, 0.475f, 1f);
            }
            var color = cam.backgroundColor;
            color.a = 1f;
            return color;
        }
        /// <summary>
        /// Returns the borrowed star field to its place and reapplies the flying background setting
        /// and the global star field state. Then the backdrop is hidden. Init also calls this, so a
        /// leftover overlay state is cleared.
        /// </summary>
        private void EndOptionsOverlayBackdrop()
        {
            if (_borrowedStars != null)
            {
                _borrowedStars.SetParent(_borrowedStarsParent, false);
                _borrowedStars.SetSiblingIndex(_borrowedStarsIndex);
                _borrowedStars.gameObject.SetActive(true);
                _borrowedStars = null;
                _borrowedStarsParent = null;
                OptionsState.ApplyFlyingBackground();
                if (Utils.Singleton<ScreenManager>.Instance != null)
                {
                    Utils.Singleton<ScreenManager>.Instance.RefreshGlobalStarField();
                }
            }
            if (_overlayBackdrop != null)
            {
                _overlayBackdrop.SetActive(false);
            }
        }
        /// <summary>
        /// Removes the backdrop, resets the panels to the main menu, and deactivates the screen
        /// object.
        /// </summary>
        private void CloseOptionsOverlay()
        {
            EndOptionsOverlayBackdrop();
            ResetToMainMenuInstantly();
            gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns a panel to its recorded rest position at full alpha.
        /// </summary>
        private void RestPanel(GameObject panel)
        {
            if (panel == null)
            {
                return;
            }
            var rt = panel.transform as RectTransform;
            if (rt != null)
            {
                rt.anchoredPosition = PanelRestPosition(rt);
            }
            var group = panel.GetComponent<CanvasGroup>();
            if (group != null)
            {
                group.alpha = 1f;
            }
        }
        /// <summary>
        /// First anchoredPosition seen for each panel, recorded lazily by PanelRestPosition. Slide
        /// animations offset from it, so it must first be read while the panel is at rest.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<RectTransform, Vector2> _panelRestPositions = new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Color of the DEMO and DEV tags appended to the version text.
        /// </summary>
        [Tooltip("Barva slova DEMO ve versionText.")]
        [SerializeField] private Color versionDemoColor = new Color(1f, 0.82f, 0.35f, 1f);
        [Tooltip("Barva slova DEV ve versionText (vyvojovy build).")]
        [SerializeField] private Color versionDevColor = new Color(0.45f, 1f, 0.55f, 1f);
        /// <summary>
        /// Extra line below the version text, created on demand in development builds.
        /// </summary>
        private TMP_Text _buildInfoText;
        /// <summary>
        /// In non-development builds any existing line is hidden. Otherwise it is created once as a
        /// child of versionText at 60% of its font size and 70% alpha, anchored just below its
        /// bottom edge, and then filled with BuildInformation.Label.
        /// </summary>
        private void RefreshBuildInfoText()
        {
            if (!BuildVariant.IsDevelopment)
            {
                if (_buildInfoText != null)
                {
                    _buildInfoText.gameObject.SetActive(false);
                }
                return;
            }
            if (_buildInfoText == null)
            {
                var info = new GameObject("BuildInfoText", typeof(RectTransform), typeof(TextMeshProUGUI));
                info.transform.SetParent(versionText.transform, false);
                _buildInfoText = info.GetComponent<TMP_Text>();
                _buildInfoText.font = versionText.font;
                _buildInfoText.fontSharedMaterial = versionText.fontSharedMaterial;
                _buildInfoText.fontSize = versionText.fontSize * 0.6f;
                _buildInfoText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                _buildInfoText.color = new Color(versionText.color.r, versionText.color.g, versionText.color.b, 0.7f);
                _buildInfoText.alignment = TextAlignmentOptions.TopRight;
                _buildInfoText.raycastTarget = false;
                var rect = _buildInfoText.rectTransform;
                rect.anchorMin = new Vector2(0f, 0f);
                rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.anchoredPosition = new Vector2(0f, -4f);
                rect.sizeDelta = new Vector2(0f, 24f);
            }
            _buildInfoText.gameObject.SetActive(true);
            _buildInfoText.text = BuildInformation.Label;
        }
        /// <summary>
        /// Writes "v" plus the application version, then colored DEV and DEMO tags through TMP
        /// rich-text color tags.
        /// </summary>
        private void RefreshVersionText()
        {
            if (versionText == null)
            {
                return;
            }
            var text = "v" + Application.version;
            if (BuildVariant.IsDevelopment)
            {
                text += "  <color=#" + ColorUtility.ToHtmlStringRGB(versionDevColor) + ">DEV</color>";
            }
            if (BuildVariant.IsDemo)
            {
                text += "  <color=#" + ColorUtility.ToHtmlStringRGB(versionDemoColor) + ">DEMO</color>";
            }
            versionText.text = text;
            RefreshBuildInfoText();
        }
        /// <summary>
        /// Order: version text, clearing any overlay left from earlier, restoring play-panel
        /// effects that the last exit animated out, options setup, menu music, main panel, fade-in
        /// and entrance animation. Exceptions are logged and completed is still called.
        /// </summary>
        public override void Init(Action completed)
        {
            RefreshVersionText();
            try
            {
                EndOptionsOverlayBackdrop();
                _optionsOverlayClosed = null;
                if (playPanel != null)
                {
                    // Walks backwards because matching effects are removed from the list inside
                    // the loop.
                    for (var i = _effectsHiddenByExit.Count - 1; i >= 0; i--)
                    {
                        var effect = _effectsHiddenByExit[i];
                        if (effect != null && effect.transform.IsChildOf(playPanel.transform))
                        {
                            effect.SnapToRest();
                            _effectsHiddenByExit.RemoveAt(i);
                        }
                    }
                }
                InitOptions();
                Utils.Singleton<ScreenMusicPlayer>.Instance.Play(menuMusicClip, true, 0);
                ResetToMainMenuInstantly();
                if (rootCanvasGroup != null)
                {
                    rootCanvasGroup.alpha = 0f;
                    StartCoroutine(FadeInRoutine());
                }
                StartCoroutine(PlayMenuEntranceRoutine());
                completed();
                return;
            }
            catch (Exception ex)
            {
                DebugGameUtils.LogErrorScreen("Init failed", ex);
                Utils.Debug.DebugUtils.LogException(ex.Message);
                completed();
            }
        }
        /// <summary>
        /// Badge shown in every submenu and hidden on the main panel; the per-panel back buttons
        /// are hidden by RefreshBackHint, and back input goes through HandleBackButton.
        /// </summary>
        [Header("Napoveda ZPET (vpravo dole, misto polozky v nabidce)")]
        [Tooltip("Odznak 'zpet' vpravo dole. Ukazuje se ve vsech podmenu, v hlavni nabidce ne.")]
        [SerializeField] private GameObject backHint;
        /// <summary>
        /// Running logo show or hide animation; null when none is running.
        /// </summary>
        private Coroutine _logoRoutine;

        /// <summary>
        /// Version label that RefreshVersionText fills; the development build info line is created
        /// as its child.
        /// </summary>
        [Tooltip("Text s verzi hry dole v hlavnim menu (v demu i s 'DEMO').")]
        [SerializeField] private TMP_Text versionText;
        /// <summary>
        /// Delay between the start of consecutive item animations during entrance and exit.
        /// </summary>
        [Header("Prilet menu")]
        [Tooltip("Rozestup mezi priletem jednotlivych polozek menu (sekundy).")]
        [SerializeField] private float menuItemStagger = 0.06f;
        /// <summary>
        /// Effects played out by the last exit. CollectEntranceEffects includes them even when
        /// their objects are no longer active, so the next entrance brings them back.
        /// </summary>
        private readonly List<EntranceEffect> _effectsHiddenByExit = new List<EntranceEffect>();

        /// <summary>
        /// Speed multiplier passed to PlayIn and PlayOut for items, logo and panel switches; the
        /// logo's first entrance plays at speed 1.
        /// </summary>
        [Header("Svznost animaci menu")]
        [Tooltip("Nasobic rychlosti priletu/odletu polozek menu, loga a prepinani podmenu. 1 = jak je nastaveno v Inspektoru u jednotlivych prvku, 1.5 = o polovinu sviznejsi.")]
        [SerializeField] [Range(0.5f, 3f)] private float menuAnimationSpeed = 1.5f;

        /// <summary>
        /// Gap between the end of a locked button's text and its lock icon.
        /// </summary>
        [Tooltip("Mezera mezi koncem popisku a zamkem.")]
        [SerializeField] private float lockTextGap = 14f;
        /// <summary>
        /// Label text each lock icon was last placed for, so PlaceLockAfterLabel measures again
        /// only after the text changes.
        /// </summary>
        private readonly Dictionary<Transform, string> _lockPlacedForText = new Dictionary<Transform, string>();
        /// <summary>
        /// Maximum lock rotation in degrees; the sine swing goes from minus to plus this value.
        /// </summary>
        [Tooltip("Nejvetsi naklon zamku pri houpani (stupne, vzdy doprava).")]
        [SerializeField] private float lockTiltDegrees = 9f;
        /// <summary>
        /// Swings per second; 0 keeps the locks still but still placed.
        /// </summary>
        [Tooltip("Jak rychle se zamky houpou (kmitu za sekundu). 0 = stat na miste.")]
        [SerializeField] private float lockWobbleSpeed = 0.9f;

        /// <summary>
        /// Without an EntranceEffect the logo is simply toggled. With one, nothing happens when it
        /// is already in the wanted state and no animation is running. Otherwise the running
        /// animation is stopped, and showing restarts from the entry start pose.
        /// </summary>
        private void SetLogoVisible(bool visible)
        {
            if (logoObject == null)
            {
                return;
            }
            var effect = logoObject.GetComponent<EntranceEffect>();
            if (effect == null)
            {
                logoObject.SetActive(visible);
                return;
            }
            if (visible == logoObject.activeSelf && _logoRoutine == null)
            {
                return;
            }
            if (_logoRoutine != null)
            {
                StopCoroutine(_logoRoutine);
            }
            if (visible)
            {
                effect.SnapToEntryStart();
            }
            _logoRoutine = StartCoroutine(LogoVisibilityRoutine(effect, visible));
        }
        /// <summary>
        /// Clears _logoRoutine when the animation finishes so SetLogoVisible can tell when the logo
        /// is idle.
        /// </summary>
        private IEnumerator LogoVisibilityRoutine(EntranceEffect effect, bool visible)
        {
            yield return visible ? effect.PlayIn(menuAnimationSpeed) : effect.PlayOut(menuAnimationSpeed);
            _logoRoutine = null;
        }
        /// <summary>
        /// Back buttons of the submenus that are assigned.
        /// </summary>
        private IEnumerable<Button> SubmenuBackButtons()
        {
            if (playBackButton != null)
            {
                yield return playBackButton;
            }
            if (storyBackButton != null)
            {
                yield return storyBackButton;
            }
            if (slotsBackButton != null)
            {
                yield return slotsBackButton;
            }
            if (optionsBackButton != null)
            {
                yield return optionsBackButton;
            }
        }
        /// <summary>
        /// Hides each submenu's own back button and shows the back badge except on the main panel.
        /// </summary>
        private void RefreshBackHint(MenuType menuType)
        {
            foreach (var button in SubmenuBackButtons())
            {
                if (button.gameObject.activeSelf)
                {
                    button.gameObject.SetActive(false);
                }
            }
            if (backHint != null)
            {
                backHint.SetActive(menuType != MenuType.MAIN);
            }
        }
        /// <summary>
        /// Collects the logo and the effects of a single panel: the first active of main, play and
        /// options, checked in that order. Effects count when their object is active or when the
        /// last exit hid them, so a re-entrance includes items that were animated out.
        /// </summary>
        private List<EntranceEffect> CollectEntranceEffects(out EntranceEffect logo)
        {
            logo = logoObject != null && logoObject.activeSelf ? logoObject.GetComponent<EntranceEffect>() : null;
            if (logo == null && logoObject != null && _effectsHiddenByExit.Contains(logoObject.GetComponent<EntranceEffect>()))
            {
                logo = logoObject.GetComponent<EntranceEffect>();
            }
            var effects = new List<EntranceEffect>();
            GameObject panel = null;
            if (mainPanel != null && mainPanel.activeSelf)
            {
                panel = mainPanel;
            }
            else if (playPanel != null && playPanel.activeSelf)
            {
                panel = playPanel;
            }
            else if (optionsPanel != null && optionsPanel.activeSelf)
            {
                panel = optionsPanel;
            }
            if (panel != null)
            {
                foreach (var effect in panel.GetComponentsInChildren<EntranceEffect>(true))
                {
                    if (effect.gameObject.activeSelf || _effectsHiddenByExit.Contains(effect))
                    {
                        effects.Add(effect);
                    }
                }
            }
            return effects;
        }
        /// <summary>
        /// All effects are first snapped to their start pose so none flashes at rest. The logo
        /// starts at speed 1, and items follow after 0.12 s, one every menuItemStagger. With 8
        /// items and 0.06 s stagger, the last starts at 0.54 s and the first-visit check begins at
        /// 0.6 s.
        /// </summary>
        private IEnumerator PlayMenuEntranceRoutine()
        {
            var items = CollectEntranceEffects(out var logo);
            if (logo != null)
            {
                logo.SnapToEntryStart();
            }
            foreach (var effect in items)
            {
                effect.SnapToEntryStart();
            }
            if (logo != null)
            {
                StartCoroutine(logo.PlayIn(1f));
            }
            yield return new WaitForSecondsRealtime(0.12f);
            foreach (var effect in items)
            {
                StartCoroutine(effect.PlayIn(menuAnimationSpeed));
                yield return new WaitForSecondsRealtime(menuItemStagger);
            }
            StartCoroutine(ShowFirstVisitDialogsRoutine());
        }
        /// <summary>
        /// Ensures the play panel buttons have exit effects, then animates out and calls completed
        /// when done.
        /// </summary>
        public override void PlayExit(Action completed)
        {
            EnsureSubmenuExitEffects();
            StartCoroutine(PlayMenuExitRoutine(completed));
        }

        private bool _submenuEffectsEnsured;
        /// <summary>
        /// Runs once. Each top-level active play panel button without an EntranceEffect gets one,
        /// alternating left and right slides. Distance and duration are copied from the first
        /// horizontal effect in the main panel, or 900 and 0.45 when there is none. Buttons nested
        /// inside another button are skipped.
        /// </summary>
        private void EnsureSubmenuExitEffects()
        {
            if (_submenuEffectsEnsured || playPanel == null)
            {
                return;
            }
            _submenuEffectsEnsured = true;
            EntranceEffect template = null;
            if (mainPanel != null)
            {
                foreach (var effect in mainPanel.GetComponentsInChildren<EntranceEffect>(true))
                {
                    if (effect.Direction == EntranceEffect.SlideFrom.Left || effect.Direction == EntranceEffect.SlideFrom.Right)
                    {
                        template = effect;
                        break;
                    }
                }
            }
            var distance = template != null ? template.Distance : 900f;
            var duration = template != null ? template.Duration : 0.45f;
            var slideFromLeft = true;
            var buttons = playPanel.GetComponentsInChildren<Button>(false);
            foreach (var button in buttons)
            {
                if (button.GetComponent<EntranceEffect>() != null)
                {
                    continue;
                }
                if (button.transform.parent != null && button.transform.parent.GetComponentInParent<Button>() != null)
                {
                    continue;
                }
                var effect = button.gameObject.AddComponent<EntranceEffect>();
                effect.Configure(slideFromLeft ? EntranceEffect.SlideFrom.Left : EntranceEffect.SlideFrom.Right, distance, duration);
                slideFromLeft = !slideFromLeft;
            }
        }
        /// <summary>
        /// Records what is leaving so the next entrance can restore it. Items play out in reverse
        /// order, one per stagger, and the logo last. completed runs only after every animation has
        /// finished.
        /// </summary>
        private IEnumerator PlayMenuExitRoutine(Action completed)
        {
            var items = CollectEntranceEffects(out var logo);
            _effectsHiddenByExit.Clear();
            _effectsHiddenByExit.AddRange(items);
            if (logo != null)
            {
                _effectsHiddenByExit.Add(logo);
            }
            var running = new List<Coroutine>();
            for (var i = items.Count - 1; i >= 0; i--)
            {
                running.Add(StartCoroutine(items[i].PlayOut(menuAnimationSpeed)));
                yield return new WaitForSecondsRealtime(menuItemStagger);
            }
            if (logo != null)
            {
                running.Add(StartCoroutine(logo.PlayOut(menuAnimationSpeed)));
            }
            foreach (var routine in running)
            {
                yield return routine;
            }
            completed();
        }
        /// <summary>
        /// Options setup used by Init. Option registration must come before the arrows and steppers
        /// that use it, and the rows must be built before their labels are refreshed. Calling the
        /// tab handler with the current tab re-applies tab visibility, colors and the cursor.
        /// </summary>
        private void InitOptions()
        {
            UpdateFpsText();
            RefreshFpsAvailability();
            RegisterOptionValues();
            BuildRebindRows();
            UpdateMusicMuteText();
            UpdateSoundMuteText();
            UpdateMasterMuteText();
            UpdateSpeechMuteText();
            UpdateFullscreenText();
            UpdateLanguageText();
            HandleOptionsTabClick(_activeOptionsTab);
        }
        /// <summary>
        /// Goes through the audio system when one exists; without one, the Model flag is written
        /// and settings are saved directly. The label is refreshed in both cases.
        /// </summary>
        private void SetMusicMuted(bool muted)
        {
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.SetMusicMuted(muted);
            }
            else
            {
                Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_MUSIC = muted;
                Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.SETTINGS);
            }
            UpdateMusicMuteText();
        }
        /// <summary>
        /// A manual toggle clears the slider-driven flag, so raising the slider later does not undo
        /// a mute the player chose.
        /// </summary>
        private void HandleMusicMuteToggle()
        {
            _musicMutedByZero = false;
            SetMusicMuted(!Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_MUSIC);
        }
        private void SetSfxMuted(bool muted)
        {
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.SetSfxMuted(muted);
            }
            else
            {
                Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SOUND = muted;
                Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.SETTINGS);
            }
            UpdateSoundMuteText();
        }
        private void HandleSoundMuteToggle()
        {
            _sfxMutedByZero = false;
            SetSfxMuted(!Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SOUND);
        }
        /// <summary>
        /// Keeps a mute in step with its slider. Slider at 0 while unmuted: mute and mark it as
        /// caused by the slider. Slider above 0 while muted by the slider: unmute. If the player
        /// muted by hand, the flag is false and moving the slider does not unmute.
        /// </summary>
        private void SyncMuteWithSlider(float v, bool currentlyMuted, Action<bool> setMuted, ref bool mutedByZero)
        {
            if (v <= 0f)
            {
                if (currentlyMuted)
                {
                    return;
                }
                mutedByZero = true;
                setMuted(true);
                return;
            }
            if (!currentlyMuted || !mutedByZero)
            {
                return;
            }
            mutedByZero = false;
            setMuted(false);
        }
        /// <summary>
        /// Position of the saved window mode in WindowModes; an unknown mode gives 0, Windowed.
        /// </summary>
        private int WindowModeIndex()
        {
            return Mathf.Max(0, Array.IndexOf(WindowModes, Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_WINDOW_MODE));
        }
        /// <summary>
        /// Applies the clamped mode to the screen and stores it; the resolution is not changed
        /// here.
        /// </summary>
        private void SetWindowModeIndex(int index)
        {
            var clamped = Mathf.Clamp(index, 0, WindowModes.Length - 1);
            UnityEngine.Screen.fullScreenMode = WindowModes[clamped];
            Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_WINDOW_MODE = WindowModes[clamped];
            UpdateFullscreenText();
        }
        /// <summary>
        /// Shows the child named MuteCross only while muted, and touches it only when its state
        /// differs.
        /// </summary>
        private void SetMuteCross(Button button, bool muted)
        {
            if (button == null)
            {
                return;
            }
            var cross = button.transform.Find("MuteCross");
            if (cross != null && cross.gameObject.activeSelf != muted)
            {
                cross.gameObject.SetActive(muted);
            }
        }
        private void UpdateMusicMuteText()
        {
            if (musicMuteButton == null)
            {
                return;
            }
            var muted = Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_MUSIC;
            SetMuteCross(musicMuteButton, muted);
            var text = musicMuteButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = Utils.Singleton<LocalizationManager>.Instance.Get(muted ? "common.unmute" : "common.mute");
            }
        }
        private void UpdateSoundMuteText()
        {
            if (soundMuteButton == null)
            {
                return;
            }
            var muted = Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SOUND;
            SetMuteCross(soundMuteButton, muted);
            var text = soundMuteButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = Utils.Singleton<LocalizationManager>.Instance.Get(muted ? "common.unmute" : "common.mute");
            }
        }
        /// <summary>
        /// The mute state is taken from AudioListener.volume. Unmuting restores the saved master
        /// volume, or 1 when that is 0, so a saved 0.7 returns 0.7. Muting sets the volume to 0.
        /// </summary>
        private void HandleMasterMuteToggle()
        {
            var muted = AudioListener.volume <= 0f;
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            var saved = Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MASTER_VOLUME;
            var volume = muted ? (saved <= 0f ? 1f : saved) : 0f;
            if (audioSystem != null)
            {
                audioSystem.SetMasterVolume(volume);
            }
            else
            {
                AudioListener.volume = volume;
            }
            UpdateMasterMuteText();
        }
        /// <summary>
        /// Label and cross follow AudioListener.volume, not a Model flag.
        /// </summary>
        private void UpdateMasterMuteText()
        {
            if (masterMuteButton == null)
            {
                return;
            }
            var muted = AudioListener.volume <= 0f;
            SetMuteCross(masterMuteButton, muted);
            var text = masterMuteButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = Utils.Singleton<LocalizationManager>.Instance.Get(muted ? "common.unmute" : "common.mute");
            }
        }
        private void SetSpeechMuted(bool muted)
        {
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.SetSpeechMuted(muted);
            }
            else
            {
                Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SPEECH = muted;
                Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.SETTINGS);
            }
            UpdateSpeechMuteText();
        }
        private void HandleSpeechMuteToggle()
        {
            _speechMutedByZero = false;
            SetSpeechMuted(!Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SPEECH);
        }
        private void UpdateSpeechMuteText()
        {
            if (speechMuteButton == null)
            {
                return;
            }
            var muted = Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_SPEECH;
            SetMuteCross(speechMuteButton, muted);
            var text = speechMuteButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = Utils.Singleton<LocalizationManager>.Instance.Get(muted ? "common.unmute" : "common.mute");
            }
        }
        /// <summary>
        /// Shows the saved window mode's localized name, using the first entry when the mode is not
        /// in WindowModes.
        /// </summary>
        private void UpdateFullscreenText()
        {
            var index = Array.IndexOf(WindowModes, Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_WINDOW_MODE);
            if (index < 0)
            {
                index = 0;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            fullscreenButtonText.text = localization.Get("options.window_mode",
                new ValueTuple<string, string>("mode", Val(localization.Get(WindowModeKeys[index]))));
        }
        /// <summary>
        /// Index of the pending language, or the current one when nothing is pending; 0 when not
        /// listed.
        /// </summary>
        private int LanguageIndex()
        {
            var languages = LocalizationManager.AvailableLanguages;
            var current = _pendingLanguage ?? Utils.Singleton<LocalizationManager>.Instance.CurrentLanguage;
            return Mathf.Max(0, Array.IndexOf(languages, current));
        }
        /// <summary>
        /// Only chooses a language: it is stored as pending and its audio is requested early. It is
        /// applied on Save or Back's Save.
        /// </summary>
        private void SetLanguageIndex(int index)
        {
            if (_languageApplyPending)
            {
                return;
            }
            var languages = LocalizationManager.AvailableLanguages;
            _pendingLanguage = languages[Mathf.Clamp(index, 0, languages.Length - 1)];
            AudioStartupWarmup.RequestLanguage(_pendingLanguage);
            UpdateLanguageText();
        }
        /// <summary>
        /// Wraps a value in a white TMP color tag so it stands out from the label around it.
        /// </summary>
        private static string Val(string value)
        {
            return "<color=#FFFFFF>" + value + "</color>";
        }
        private void UpdateLanguageText()
        {
            var languages = LocalizationManager.AvailableLanguages;
            var current = _pendingLanguage ?? Utils.Singleton<LocalizationManager>.Instance.CurrentLanguage;
            var index = Array.IndexOf(languages, current);
            var name = index >= 0 ? LocalizationManager.AvailableLanguageNames[index] : current;
            languageToggleButtonText.text = Utils.Singleton<LocalizationManager>.Instance.Get("options.language",
                new ValueTuple<string, string>("lang", Val(name)));
        }
        /// <summary>
        /// Set when the first-visit dialog check has run on this instance.
        /// </summary>
        private bool _firstVisitDialogsChecked;
        /// <summary>
        /// True when the matching channel was muted by its slider reaching 0, not by the player;
        /// see SyncMuteWithSlider.
        /// </summary>
        private bool _musicMutedByZero;
        private bool _sfxMutedByZero;
        private bool _speechMutedByZero;
        private bool _optionValuesRegistered;
        /// <summary>
        /// Registered stepped options by button, with count, index and setter. RegisterOptionValues
        /// fills it, and StepOption, the arrows and the cursor's step provider read it.
        /// </summary>
        private readonly Dictionary<Button, OptionValue> _optionValues = new Dictionary<Button, OptionValue>();
        /// <summary>
        /// Sprite for the LockIcon objects created in demo builds.
        /// </summary>
        [Tooltip("Sprite zamku pro zamcene polozky v demu (stejny, jaky uz pouziva Level Editor).")]
        [SerializeField] private Sprite demoLockSprite;
        /// <summary>
        /// Story submenu buttons; Continue and Load are hidden when there is nothing to continue or
        /// load.
        /// </summary>
        [Header("Podmenu PRIBEH")]
        [SerializeField] private Button storyContinueButton;
        [SerializeField] private Button storyNewGameButton;
        [SerializeField] private Button storyLoadButton;
        [SerializeField] private Button storyBackButton;
        /// <summary>
        /// Button i is save slot i + 1.
        /// </summary>
        [Header("Ulozene pozice")]
        [Tooltip("3 tlacitka pozic - poradi urcuje cislo slotu (1-3).")]
        [SerializeField] private Button[] slotButtons;
        [SerializeField] private Button slotsBackButton;
        /// <summary>
        /// Sprite shown on a slot card for each ultimate in that save's inventory.
        /// </summary>
        [Tooltip("Ikonky ultimatek pro karty pozic - stejny sprite, jaky ma souper, ktery ji daruje.")]
        [SerializeField] private Sprite ultimateIconForSlots;
        /// <summary>
        /// Set by New Game or Load just before the slots menu opens; RefreshSlotsPanel and
        /// HandleSlotClicked read it.
        /// </summary>
        private SlotsMode _slotsMode;
        private Coroutine _menuSwitchRoutine;
        /// <summary>
        /// Story button layout: the first visible button sits at y -20 and each next one 60 lower.
        /// </summary>
        private const float SubmenuFirstButtonY = -20f;
        private const float SubmenuButtonStep = 60f;
        /// <summary>
        /// FPS entries before this index are left out of the stepper, so choice 0 maps to
        /// targetFPSs[1].
        /// </summary>
        private const int FirstSelectableFpsIndex = 1;
        public override BaseScreen.Type type => BaseScreen.Type.MAIN_MENU;
        private AudioClip menuMusicClip => GameSounds.Instance.menuMusic;
        public AudioClip MenuMusicClip => menuMusicClip;
        /// <summary>
        /// MAIN and any unlisted value map to the main panel.
        /// </summary>
        private GameObject PanelFor(MenuType menuType)
        {
            switch (menuType)
            {
                case MenuType.PLAY:
                    return playPanel;
                case MenuType.OPTIONS:
                    return optionsPanel;
                case MenuType.STORY:
                    return storyPanel;
                case MenuType.SLOTS:
                    return slotsPanel;
                default:
                    return mainPanel;
            }
        }
        /// <summary>
        /// Parent of each submenu for back navigation: PLAY and OPTIONS return to MAIN, STORY to
        /// PLAY, SLOTS to STORY.
        /// </summary>
        private MenuType ParentOf(MenuType menuType)
        {
            switch (menuType)
            {
                case MenuType.PLAY:
                    return MenuType.MAIN;
                case MenuType.OPTIONS:
                    return MenuType.MAIN;
                case MenuType.STORY:
                    return MenuType.PLAY;
                case MenuType.SLOTS:
                    return MenuType.STORY;
                default:
                    return MenuType.MAIN;
            }
        }
        /// <summary>
        /// Wires the buttons and sliders. Credits and Level Editor do nothing in demo builds. Slot
        /// and tab indexes are copied into locals so each listener keeps its own value. Buttons
        /// registered later as stepped options have their onClick replaced by RegisterOptionValues.
        /// </summary>
        public void Awake()
        {
            playButton.onClick.AddListener(HandlePlayButton);
            hiScoreButton.onClick.AddListener(HandleHiScoreButton);
            optionsButton.onClick.AddListener(HandleOptionsButton);
            replayButton.onClick.AddListener(HandleReplayButton);
            creditsButton.onClick.AddListener(() =>
            {
                if (MelvaRex.Init.IsDemoVersion)
                {
                    return;
                }
                Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.CREDITS, ScreenManager.TransitionType.FADE);
            });
            helpButton.onClick.AddListener(() =>
            {
                Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.HELP, ScreenManager.TransitionType.FADE);
            });
            levelEditorButton.onClick.AddListener(() =>
            {
                if (MelvaRex.Init.IsDemoVersion)
                {
                    return;
                }
                Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.LEVEL_EDITOR, ScreenManager.TransitionType.FADE);
            });
            exitButton.onClick.AddListener(HandleExitButton);
            // These strings are matched in HandlePlaySubmenuButton. "Story" opens the story
            // submenu, "NeverEnding" starts that mode, and the rest start a game with story mode
            // deactivated.
            storyButton.onClick.AddListener(() => HandlePlaySubmenuButton("Story"));
            neverEndingButton.onClick.AddListener(() => HandlePlaySubmenuButton("NeverEnding"));
            playerVsCpuButton.onClick.AddListener(() => HandlePlaySubmenuButton("PLAYER VS CPU"));
            playerVsPlayerButton.onClick.AddListener(() => HandlePlaySubmenuButton("PLAYER VS PLAYER"));
            networkButton.onClick.AddListener(() => HandlePlaySubmenuButton("NETWORK"));
            playBackButton.onClick.AddListener(() => SwitchMenu(MenuType.MAIN));
            if (storyContinueButton != null)
            {
                storyContinueButton.onClick.AddListener(HandleStoryContinue);
            }
            if (storyNewGameButton != null)
            {
                storyNewGameButton.onClick.AddListener(HandleStoryNewGame);
            }
            if (storyLoadButton != null)
            {
                storyLoadButton.onClick.AddListener(HandleStoryLoad);
            }
            if (storyBackButton != null)
            {
                storyBackButton.onClick.AddListener(() => SwitchMenu(MenuType.PLAY));
            }
            if (slotsBackButton != null)
            {
                slotsBackButton.onClick.AddListener(() => SwitchMenu(MenuType.STORY));
            }
            if (slotButtons != null)
            {
                for (var i = 0; i < slotButtons.Length; i++)
                {
                    if (slotButtons[i] == null)
                    {
                        continue;
                    }
                    var slot = i + 1;
                    slotButtons[i].onClick.AddListener(() => HandleSlotClicked(slot));
                }
            }
            // Demo locks are applied in Awake, before the first menu entrance.
            ApplyPlaySubmenuDemoLocks();
            optionsBackButton.onClick.AddListener(HandleOptionsBackButton);
            if (resetProgressButton != null)
            {
                resetProgressButton.onClick.AddListener(HandleResetProgressButton);
            }
            if (musicMuteButton != null)
            {
                musicMuteButton.onClick.AddListener(HandleMusicMuteToggle);
            }
            if (soundMuteButton != null)
            {
                soundMuteButton.onClick.AddListener(HandleSoundMuteToggle);
            }
            if (masterMuteButton != null)
            {
                masterMuteButton.onClick.AddListener(HandleMasterMuteToggle);
            }
            if (speechMuteButton != null)
            {
                speechMuteButton.onClick.AddListener(HandleSpeechMuteToggle);
            }
            if (optionsTabButtons != null)
            {
                for (var i = 0; i < optionsTabButtons.Length; i++)
                {
                    var captured = i;
                    optionsTabButtons[i].onClick.AddListener(() => HandleOptionsTabClick(captured));
                }
            }
            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.onValueChanged.AddListener(HandleMasterVolumeChanged);
            }
            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.onValueChanged.AddListener(HandleMusicVolumeChanged);
            }
            if (sfxVolumeSlider != null)
            {
                sfxVolumeSlider.onValueChanged.AddListener(HandleSfxVolumeChanged);
            }
            if (speechVolumeSlider != null)
            {
                speechVolumeSlider.onValueChanged.AddListener(HandleSpeechVolumeChanged);
            }
            if (brightnessSlider != null)
            {
                brightnessSlider.onValueChanged.AddListener(HandleBrightnessChanged);
            }
            if (resetGameDefaultsButton != null)
            {
                resetGameDefaultsButton.onClick.AddListener(HandleResetGameDefaults);
            }
            if (resetDisplayDefaultsButton != null)
            {
                resetDisplayDefaultsButton.onClick.AddListener(HandleResetDisplayDefaults);
            }
            BindVhsSlider(vhsColorSlider, v => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VHS_COLOR = v, 0.35f, "options.vhs_color");
            BindVhsSlider(vhsNoiseSlider, v => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VHS_NOISE = v, 0.30f, "options.vhs_noise");
            BindVhsSlider(vhsTrackingSlider, v => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VHS_TRACKING = v, 0.25f, "options.vhs_tracking");
            BindVhsSlider(vhsFadeSlider, v => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VHS_FADE = v, 0.35f, "options.vhs_fade");
            BindVhsSlider(vhsScanlinesSlider, v => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VHS_SCANLINES = v, 0.30f, "options.vhs_scanlines");
            BindVhsSlider(vhsScanThicknessSlider, v => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VHS_SCAN_THICKNESS = v, 0.20f, "options.vhs_scan_thickness");
            BindVhsSlider(vhsRollSlider, v => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_VHS_ROLL = v, 0.20f, "options.vhs_roll");
            if (resetGraphicsDefaultsButton != null)
            {
                resetGraphicsDefaultsButton.onClick.AddListener(HandleResetGraphicsDefaults);
            }
            if (resetSoundDefaultsButton != null)
            {
                resetSoundDefaultsButton.onClick.AddListener(HandleResetSoundDefaults);
            }
            if (resetControlsDefaultsButton != null)
            {
                resetControlsDefaultsButton.onClick.AddListener(HandleResetControlsDefaults);
            }
            if (resetAllDefaultsButton != null)
            {
                resetAllDefaultsButton.onClick.AddListener(HandleResetAllButton);
            }
            if (optionsSaveButton != null)
            {
                optionsSaveButton.onClick.AddListener(HandleOptionsSaveButton);
            }
        }

        /// <summary>
        /// Sets the label's alpha and passes the new color to WaveText as its non-highlight color,
        /// so the wave effect keeps the faded alpha.
        /// </summary>
        private void SetLevelEditorLabelAlpha(TMP_Text label, WaveText waveText, float alpha)
        {
            if (label != null)
            {
                var c = label.color;
                c.a = alpha;
                label.color = c;
            }
            if (waveText != null && label != null)
            {
                var c = label.color;
                waveText.SetHighlightOffColor(c);
            }
        }

        /// <summary>
        /// At most one quit dialog is open at a time. Confirming quits the application, declining
        /// closes the dialog, and the field is cleared either way.
        /// </summary>
        private void HandleExitButton()
        {
            if (_exitDialog != null)
            {
                return;
            }
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            _exitDialog = Utils.Singleton<DialogManager>.Instance.ShowSystemYesNoDialog(
                localization.Get("menu.leaving_already"),
                null,
                null,
                (confirmed) =>
                {
                    if (confirmed)
                    {
                        Utils.GameUtils.QuitApplication();
                    }
                    else
                    {
                        Utils.Singleton<DialogManager>.Instance.CloseDialog(_exitDialog, false, null);
                    }
                    _exitDialog = null;
                },
                false,
                false,
                localization.Get("menu.quit_title"));
        }
        /// <summary>
        /// During a rebind wait the screen does not take the back input, so the capture code
        /// receives the press instead.
        /// </summary>
        protected override bool WantsBackButtonHandling
        {
            get { return _rebindWaitingIndex < 0; }
        }
        /// <summary>
        /// Back input per menu: the main menu asks to quit, submenus go to their parent, and
        /// options goes through the save-changes check.
        /// </summary>
        protected override void HandleBackButton()
        {
            if (_rebindWaitingIndex >= 0)
            {
                return;
            }
            switch (currentMenuType)
            {
                case MenuType.MAIN:
                    HandleExitButton();
                    break;
                case MenuType.PLAY:
                case MenuType.STORY:
                case MenuType.SLOTS:
                    SwitchMenu(ParentOf(currentMenuType));
                    break;
                case MenuType.OPTIONS:
                    HandleOptionsBackButton();
                    break;
            }
        }
        /// <summary>
        /// Rebuilds the panel's own cursor from its children; panels without a MenuCursorController
        /// are skipped.
        /// </summary>
        private void RefreshSubmenuCursor(GameObject panel)
        {
            if (panel == null)
            {
                return;
            }

            var cursor = panel.GetComponent<MenuCursorController>();
            if (cursor == null)
            {
                return;
            }

            cursor.BuildFromContainers(new Transform[] { panel.transform });
        }
        /// <summary>
        /// The active save slot when it still exists, otherwise the most recently saved slot; -1
        /// when there is none or no PersistenceManager.
        /// </summary>
        private static int ContinueSlot()
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            if (persistence == null)
            {
                return -1;
            }
            if (persistence.ActiveSaveSlot >= 1 && persistence.SlotExists(persistence.ActiveSaveSlot))
            {
                return persistence.ActiveSaveSlot;
            }
            return NewestUsedSlot();
        }
        private void HandleStoryContinue()
        {
            var slot = ContinueSlot();
            if (slot < 1)
            {
                return;
            }
            StartStoryFromSlot(slot);
        }
        private void HandleStoryNewGame()
        {
            _slotsMode = SlotsMode.NewGame;
            SwitchMenu(MenuType.SLOTS);
        }
        private void HandleStoryLoad()
        {
            _slotsMode = SlotsMode.Load;
            SwitchMenu(MenuType.SLOTS);
        }
        /// <summary>
        /// Starts the story only when the slot loads; a failed load leaves the menu as it is.
        /// </summary>
        private void StartStoryFromSlot(int slot)
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            if (persistence == null || !persistence.LoadSlot(slot))
            {
                return;
            }
            Utils.Singleton<StoryModeManager>.Instance.StartStory(StoryModeManager.Mode.Sequential);
            Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.GAME, ScreenManager.TransitionType.FADE);
        }
        /// <summary>
        /// In Load mode an empty slot only plays the denied sound. In New Game mode a used slot
        /// asks before overwriting, and an empty one starts at once.
        /// </summary>
        private void HandleSlotClicked(int slot)
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            if (persistence == null)
            {
                return;
            }
            var hasData = persistence.SlotExists(slot);
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (_slotsMode == SlotsMode.Load)
            {
                if (!hasData)
                {
                    if (Utils.Singleton<UiSfx>.Instance != null)
                    {
                        Utils.Singleton<UiSfx>.Instance.PlayDenied();
                    }
                    return;
                }
                StartStoryFromSlot(slot);
                return;
            }
            if (hasData)
            {
                Utils.Singleton<DialogManager>.Instance.ShowSystemYesNoDialog(
                    localization.Get("slots.overwrite_confirm",
                        new ValueTuple<string, string>("slot", slot.ToString())),
                    null, null,
                    (confirmed) =>
                    {
                        if (confirmed)
                        {
                            StartNewGameInSlot(slot);
                        }
                    });
                return;
            }
            StartNewGameInSlot(slot);
        }
        /// <summary>
        /// Prepares the slot for a new game, starts sequential story mode and switches to the game
        /// screen.
        /// </summary>
        private void StartNewGameInSlot(int slot)
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            if (persistence == null)
            {
                return;
            }
            persistence.StartNewGameInSlot(slot);
            Utils.Singleton<StoryModeManager>.Instance.StartStory(StoryModeManager.Mode.Sequential);
            Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.GAME, ScreenManager.TransitionType.FADE);
        }
        /// <summary>
        /// Fills each slot card. The title key follows the mode, and the card children Empty, Info,
        /// Date and Ultimates are shown by whether data exists. Empty cards are clickable only in
        /// New Game mode. Afterwards the cursor is rebuilt and placed on the most recently saved
        /// slot.
        /// </summary>
        private void RefreshSlotsPanel()
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (slotButtons == null)
            {
                return;
            }
            if (slotsPanel != null)
            {
                var titleText = slotsPanel.transform.Find("SubmenuTitle");
                if (titleText != null)
                {
                    var locKey = _slotsMode == SlotsMode.NewGame ? "slots.title_new" : "slots.title_load";
                    var loc = titleText.GetComponent<LocalizedText>();
                    if (loc != null)
                    {
                        loc.key = locKey;
                    }
                    var tmp = titleText.GetComponent<TMP_Text>();
                    if (tmp != null)
                    {
                        tmp.text = localization.Get(locKey);
                    }
                }
            }
            for (var i = 0; i < slotButtons.Length; i++)
            {
                var button = slotButtons[i];
                if (button == null)
                {
                    continue;
                }
                var slot = i + 1;
                var data = persistence != null ? persistence.GetSlot(slot) : null;
                SetChildText(button.transform, "Label", localization.Get("slots.slot",
                    new ValueTuple<string, string>("number", slot.ToString())));
                var used = data != null;
                SetChildActive(button.transform, "Empty", !used);
                SetChildActive(button.transform, "Info", used);
                SetChildActive(button.transform, "Date", used);
                SetChildActive(button.transform, "Ultimates", used);
                if (!used)
                {
                    SetChildText(button.transform, "Empty", localization.Get("slots.empty"));
                    button.interactable = _slotsMode == SlotsMode.NewGame;
                    continue;
                }
                button.interactable = true;
                // storyLevelIndex is 0-based, so index 4 with 12 levels shows as level 5 of 12;
                // without a level list only the level is shown.
                var levelNumber = data.storyLevelIndex + 1;
                var totalLevels = Utils.Singleton<StoryModeManager>.Instance != null && Utils.Singleton<StoryModeManager>.Instance.levels != null
                    ? Utils.Singleton<StoryModeManager>.Instance.levels.Count : 0;
                var levelText = totalLevels > 0
                    ? localization.Get("slots.level_of",
                        new ValueTuple<string, string>("level", levelNumber.ToString()),
                        new ValueTuple<string, string>("count", totalLevels.ToString()))
                    : localization.Get("slots.level",
                        new ValueTuple<string, string>("level", levelNumber.ToString()));
                var timeText = localization.Get("slots.playtime",
                    new ValueTuple<string, string>("time", FormatPlayTime(data.playSeconds)));
                SetChildText(button.transform, "Info", levelText + "     " + timeText);
                var savedAt = data.SavedAtLocal;
                // An unset save time, DateTime.MinValue, leaves the date empty.
                SetChildText(button.transform, "Date", savedAt == DateTime.MinValue ? "" : savedAt.ToString("dd.MM.yyyy  HH:mm"));
                BuildSlotUltimateIcons(button.transform, data);
            }
            RefreshSubmenuCursor(slotsPanel);
            var newestSlot = NewestUsedSlot();
            if (newestSlot >= 1 && slotButtons != null && newestSlot - 1 < slotButtons.Length)
            {
                var cursor = slotsPanel != null ? slotsPanel.GetComponent<MenuCursorController>() : null;
                if (cursor != null)
                {
                    cursor.SetIndexTo(slotButtons[newestSlot - 1], false);
                }
            }
        }
        /// <summary>
        /// Picks the used slot with the latest save time. The first used slot is taken even with a
        /// MinValue time, and ties keep the lower slot because the comparison is strict.
        /// </summary>
        private static int NewestUsedSlot()
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            if (persistence == null)
            {
                return -1;
            }
            var best = -1;
            var bestTime = DateTime.MinValue;
            for (var i = 1; i <= SaveSlotData.SlotCount; i++)
            {
                var data = persistence.GetSlot(i);
                if (data == null)
                {
                    continue;
                }
                var savedAt = data.SavedAtLocal;
                if (best < 0 || savedAt > bestTime)
                {
                    best = i;
                    bestTime = savedAt;
                }
            }
            return best;
        }
        /// <summary>
        /// Whole minutes only. 45 s gives "0 min", 1500 s gives "25 min", and 3725 s is 62 minutes,
        /// giving "1:02".
        /// </summary>
        private static string FormatPlayTime(double seconds)
        {
            if (seconds < 60d)
            {
                return "0 min";
            }
            var totalMinutes = (int)(seconds / 60d);
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;
            if (hours <= 0)
            {
                return minutes + " min";
            }
            return hours + ":" + minutes.ToString("D2");
        }
        /// <summary>
        /// Clears the card's icons, then adds one 34 by 34 icon for each inventory entry equal to
        /// "ultimate". Destroy runs at the end of the frame, so the new icons are added alongside
        /// the old ones until then.
        /// </summary>
        private void BuildSlotUltimateIcons(Transform card, SaveSlotData data)
        {
            var container = card.Find("Ultimates");
            if (container == null)
            {
                return;
            }
            for (var i = container.childCount - 1; i >= 0; i--)
            {
                Destroy(container.GetChild(i).gameObject);
            }
            if (data.inventory == null || ultimateIconForSlots == null)
            {
                return;
            }
            foreach (var item in data.inventory)
            {
                if (item != "ultimate")
                {
                    continue;
                }
                var entry = new GameObject("UltimateIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                entry.transform.SetParent(container, false);
                var image = entry.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;
                var rect = (RectTransform)entry.transform;
                rect.sizeDelta = new Vector2(34f, 34f);
                entry.AddComponent<SmallIconImage>().SetSource(ultimateIconForSlots);
            }
        }
        /// <summary>
        /// Sets the text of a named direct child when it exists and has a TMP_Text.
        /// </summary>
        private static void SetChildText(Transform parent, string childName, string text)
        {
            var t = parent.Find(childName);
            if (t == null)
            {
                return;
            }
            var tmp = t.GetComponent<TMP_Text>();
            if (tmp != null)
            {
                tmp.text = text;
            }
        }
        /// <summary>
        /// Changes a named child's active state only when it differs.
        /// </summary>
        private static void SetChildActive(Transform parent, string childName, bool active)
        {
            var t = parent.Find(childName);
            if (t != null && t.gameObject.activeSelf != active)
            {
                t.gameObject.SetActive(active);
            }
        }
        public void HandleHiScoreButton()
        {
            Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.HISCORE, ScreenManager.TransitionType.FADE);
        }
        public void HandleReplayButton()
        {
            Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.REPLAY, ScreenManager.TransitionType.FADE);
        }
        /// <summary>
        /// The UI is refreshed from the Model before the snapshot, so the snapshot matches what the
        /// player sees.
        /// </summary>
        public void HandleOptionsButton()
        {
            SwitchMenu(MenuType.OPTIONS);
            RefreshOptionsUIFromSettings();
            SnapshotOptionsState();
        }
        private void HandleResetGameDefaults()
        {
            ConfirmThenReset("options.reset_default_confirm", ApplyResetGameDefaults);
        }
        /// <summary>
        /// Game tab defaults. The language goes back to "en" only as a pending choice with its
        /// audio requested, and it is applied on save. Nothing happens while a language change is
        /// loading.
        /// </summary>
        private void ApplyResetGameDefaults()
        {
            if (_languageApplyPending)
            {
                return;
            }
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_DIALOG_INSTANT_TEXT = false;
            data.SETTINGS_AUTO_DIALOGS = false;
            data.SETTINGS_INPUT_MODE = 0;
            _pendingLanguage = "en";
            AudioStartupWarmup.RequestLanguage(_pendingLanguage);
            UpdateLanguageText();
            RefreshOptionsUIFromSettings();
        }
        private void HandleResetDisplayDefaults()
        {
            ConfirmThenReset("options.reset_default_confirm", ApplyResetDisplayDefaults);
        }
        /// <summary>
        /// Display defaults: borderless window at the current display's resolution, monitor index 0
        /// without moving the window, background run on, VSync on, and the 60 FPS entry. fpsIndex
        /// and the frame rate are updated at once.
        /// </summary>
        private void ApplyResetDisplayDefaults()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_WINDOW_MODE = FullScreenMode.FullScreenWindow;
            UnityEngine.Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
            data.SETTINGS_RESOLUTION_WIDTH = UnityEngine.Screen.currentResolution.width;
            data.SETTINGS_RESOLUTION_HEIGHT = UnityEngine.Screen.currentResolution.height;
            UnityEngine.Screen.SetResolution(data.SETTINGS_RESOLUTION_WIDTH, data.SETTINGS_RESOLUTION_HEIGHT, UnityEngine.Screen.fullScreenMode);
            data.SETTINGS_MONITOR_INDEX = 0;
            Application.runInBackground = true;
            data.SETTINGS_RUN_IN_BACKGROUND = true;
            data.SETTINGS_VSYNC_COUNT = 1;
            data.SETTINGS_FPS = Array.IndexOf(MelvaRex.Init.targetFPSs, 60);
            fpsIndex = data.SETTINGS_FPS;
            MelvaRex.Init.SetTargetFrameRate(fpsIndex);
            QualitySettings.vSyncCount = 1;
            data.SETTINGS_BRIGHTNESS = 1f;
            RefreshOptionsUIFromSettings();
            UpdateFullscreenText();
        }
        private void HandleResetGraphicsDefaults()
        {
            ConfirmThenReset("options.reset_default_confirm", ApplyResetGraphicsDefaults);
        }
        /// <summary>
        /// Graphics defaults: VHS off with every strength stored as 0, the first custom cursor
        /// style, and the flying background on. The cursor and background changes take effect at
        /// once.
        /// </summary>
        private void ApplyResetGraphicsDefaults()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_VHS_OFF = true;
            data.SETTINGS_VHS_COLOR = 0;
            data.SETTINGS_VHS_NOISE = 0;
            data.SETTINGS_VHS_TRACKING = 0;
            data.SETTINGS_VHS_FADE = 0;
            data.SETTINGS_VHS_SCANLINES = 0;
            data.SETTINGS_VHS_SCAN_THICKNESS = 0;
            data.SETTINGS_VHS_ROLL = 0;
            data.SETTINGS_SYSTEM_CURSOR = false;
            data.SETTINGS_CURSOR_STYLE = 0;
            data.SETTINGS_FLYING_BACKGROUND_OFF = false;
            ApplyFlyingBackgroundSetting();
            CustomCursor.Refresh();
            RefreshOptionsUIFromSettings();
        }
        private void HandleVhsToggle()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_VHS_OFF = !data.SETTINGS_VHS_OFF;
            UpdateVhsTexts();
        }
        /// <summary>
        /// Converts each slider move with EncodeStrength and the slider's fallback, stores it
        /// through the given setter, and refreshes the percentage label.
        /// </summary>
        private void BindVhsSlider(Slider slider, Action<int> store, float fallback, string locKey)
        {
            if (slider == null)
            {
                return;
            }
            slider.onValueChanged.AddListener(v =>
            {
                store(OptionsState.EncodeStrength(v, fallback));
                UpdateVolumeLabel(slider, locKey);
            });
        }
        /// <summary>
        /// Redraws the VHS toggle and puts the OptionsState strengths back on the sliders.
        /// </summary>
        private void UpdateVhsTexts()
        {
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            if (vhsButton != null)
            {
                var text = vhsButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (text != null)
                {
                    text.text = localization.Get("options.vhs",
                        new ValueTuple<string, string>("state", Val(OptionsState.VhsEnabled ? localization.Get("common.on") : localization.Get("common.off"))));
                }
            }
            SetVhsSlider(vhsColorSlider, OptionsState.VhsColor, "options.vhs_color");
            SetVhsSlider(vhsNoiseSlider, OptionsState.VhsNoise, "options.vhs_noise");
            SetVhsSlider(vhsTrackingSlider, OptionsState.VhsTracking, "options.vhs_tracking");
            SetVhsSlider(vhsFadeSlider, OptionsState.VhsFade, "options.vhs_fade");
            SetVhsSlider(vhsScanlinesSlider, OptionsState.VhsScanlines, "options.vhs_scanlines");
            SetVhsSlider(vhsScanThicknessSlider, OptionsState.VhsScanThickness, "options.vhs_scan_thickness");
            SetVhsSlider(vhsRollSlider, OptionsState.VhsRoll, "options.vhs_roll");
        }
        /// <summary>
        /// SetValueWithoutNotify keeps the BindVhsSlider listener from storing the value again.
        /// </summary>
        private void SetVhsSlider(Slider slider, float value, string locKey)
        {
            if (slider == null)
            {
                return;
            }
            slider.SetValueWithoutNotify(value);
            UpdateVolumeLabel(slider, locKey);
        }
        private void HandleResetSoundDefaults()
        {
            ConfirmThenReset("options.reset_default_confirm", ApplyResetSoundDefaults);
        }
        /// <summary>
        /// Sound defaults are written to the Model, then the audio system reloads them from the
        /// Model.
        /// </summary>
        private void ApplyResetSoundDefaults()
        {
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            data.SETTINGS_MASTER_VOLUME = 1f;
            data.SETTINGS_MUSIC_VOLUME = 0.5f;
            data.SETTINGS_SFX_VOLUME = 0.5f;
            data.SETTINGS_SPEECH_VOLUME = 1f;
            data.SETTINGS_MUTE_MUSIC = false;
            data.SETTINGS_MUTE_SOUND = false;
            data.SETTINGS_MUTE_SPEECH = false;
            data.SETTINGS_MUTE_IN_BACKGROUND = false;
            data.SETTINGS_OPPONENT_VOICES_OFF = false;
            data.SETTINGS_SPEAKER_MODE = 0;
            var audioSystem = FindAnyObjectByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include);
            if (audioSystem != null)
            {
                audioSystem.LoadAndApplySavedSettings();
            }
            RefreshOptionsUIFromSettings();
            UpdateMasterMuteText();
            UpdateMusicMuteText();
            UpdateSoundMuteText();
            UpdateSpeechMuteText();
        }
        private void HandleResetControlsDefaults()
        {
            ConfirmThenReset("options.reset_default_confirm", ApplyResetControlsDefaults);
        }
        /// <summary>
        /// Resets every binding through KeyBinds, then redraws options, including rebind rows.
        /// </summary>
        private void ApplyResetControlsDefaults()
        {
            MelvaRex.Controls.KeyBinds.ResetAll();
            RefreshOptionsUIFromSettings();
        }
        /// <summary>
        /// Runs after a language change; every options label is rebuilt in the new language.
        /// </summary>
        protected override void RefreshLocalizedTexts()
        {
            base.RefreshLocalizedTexts();
            RefreshOptionsUIFromSettings();
            UpdateFullscreenText();
            UpdateMasterMuteText();
            UpdateMusicMuteText();
            UpdateSoundMuteText();
            UpdateSpeechMuteText();
            UpdateLanguageText();
            RefreshVersionText();
            RefreshSchemeSwitchText();
            RefreshRebindRowLabels();
        }
        /// <summary>
        /// Redraws the options UI from the Model. The resolution list is rebuilt each time. Sliders
        /// are set without notify so no handler, preview or mute sync runs. Run in background and
        /// the runtime display settings are applied again along the way.
        /// </summary>
        private void RefreshOptionsUIFromSettings()
        {
            BuildResolutionList();
            var data = Utils.Singleton<PersistenceManager>.Instance.Model;
            if (masterVolumeSlider != null)
            {
                masterVolumeSlider.SetValueWithoutNotify(data.SETTINGS_MASTER_VOLUME);
                UpdateVolumeLabel(masterVolumeSlider, "options.master");
            }
            if (musicVolumeSlider != null)
            {
                musicVolumeSlider.SetValueWithoutNotify(data.SETTINGS_MUSIC_VOLUME);
                UpdateVolumeLabel(musicVolumeSlider, "options.music");
            }
            if (sfxVolumeSlider != null)
            {
                sfxVolumeSlider.SetValueWithoutNotify(data.SETTINGS_SFX_VOLUME);
                UpdateVolumeLabel(sfxVolumeSlider, "options.sfx");
            }
            if (speechVolumeSlider != null)
            {
                speechVolumeSlider.SetValueWithoutNotify(data.SETTINGS_SPEECH_VOLUME);
                UpdateVolumeLabel(speechVolumeSlider, "options.speech");
            }
            Application.runInBackground = data.SETTINGS_RUN_IN_BACKGROUND;
            if (runInBackgroundButton != null)
            {
                UpdateRunInBackgroundText();
            }
            if (resolutionButton != null)
            {
                UpdateResolutionText();
            }
            PersistenceManager.ApplyRuntimeDisplaySettings(data);
            if (vsyncButton != null)
            {
                UpdateVSyncText();
            }
            if (monitorButton != null)
            {
                UpdateMonitorText();
            }
            if (brightnessSlider != null)
            {
                var brightness = Mathf.Clamp01(data.SETTINGS_BRIGHTNESS);
                brightnessSlider.SetValueWithoutNotify(brightness);
                ApplyLoadedVisualSettings();
                UpdateVolumeLabel(brightnessSlider, "options.brightness");
            }
            if (speakerModeButton != null)
            {
                UpdateSpeakerModeText();
            }
            UpdateMuteInBackgroundText();
            if (dialogSpeedButton != null)
            {
                UpdateDialogSpeedText();
            }
            UpdateFlyingBackgroundText();
            UpdateOpponentVoicesText();
            UpdateAutoDialogsText();
            UpdateStatsText();
            UpdateCursorModeText();
            UpdateInputModeText();
            UpdateVhsTexts();
            RefreshRebindRowLabels();
            UpdateFpsText();
            RefreshFpsAvailability();
            RefreshOptionArrows();
        }
        /// <summary>
        /// Story progress reset after confirmation; it is skipped if there is no
        /// PersistenceManager.
        /// </summary>
        private void HandleResetProgressButton()
        {
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            Utils.Singleton<DialogManager>.Instance.ShowSystemYesNoDialog(
                localization.Get("options.reset_progress_confirm"),
                null,
                null,
                (confirmed) =>
                {
                    if (!confirmed)
                    {
                        return;
                    }
                    if (Utils.Singleton<PersistenceManager>.Instance != null)
                    {
                        Utils.Singleton<PersistenceManager>.Instance.ResetStoryProgress();
                    }
                },
                false,
                false,
                null);
        }
        /// <summary>
        /// Shared yes/no confirmation; applyReset runs only on yes.
        /// </summary>
        private void ConfirmThenReset(string messageKey, Action applyReset)
        {
            var localization = Utils.Singleton<LocalizationManager>.Instance;
            Utils.Singleton<DialogManager>.Instance.ShowSystemYesNoDialog(
                localization.Get(messageKey),
                null,
                null,
                (confirmed) =>
                {
                    if (confirmed)
                    {
                        applyReset();
                    }
                },
                false,
                false,
                null);
        }
        /// <summary>
        /// Runs every tab reset behind one confirmation. Each reset redraws the options UI itself.
        /// </summary>
        private void HandleResetAllButton()
        {
            ConfirmThenReset("options.reset_all_confirm", () =>
            {
                ApplyResetGameDefaults();
                ApplyResetDisplayDefaults();
                ApplyResetGraphicsDefaults();
                ApplyResetSoundDefaults();
                ApplyResetControlsDefaults();
            });
        }
        /// <summary>
        /// Number of FPS choices left after the skipped first entries. For example, 6 entries with
        /// FirstSelectableFpsIndex 1 give 5 choices.
        /// </summary>
        private int FpsChoiceCount()
        {
            return MelvaRex.Init.targetFPSs.Length - FirstSelectableFpsIndex;
        }
        private int FpsChoiceIndex()
        {
            return Mathf.Clamp(fpsIndex - FirstSelectableFpsIndex, 0, FpsChoiceCount() - 1);
        }
        /// <summary>
        /// Maps the choice back to an array index, refuses entries of 1 or less, then applies the
        /// frame rate and saves settings.
        /// </summary>
        private void SetFpsChoiceIndex(int choice)
        {
            var clamped = Mathf.Clamp(choice, 0, FpsChoiceCount() - 1) + FirstSelectableFpsIndex;
            if (MelvaRex.Init.targetFPSs[clamped] <= 1)
            {
                return;
            }
            fpsIndex = clamped;
            MelvaRex.Init.SetTargetFrameRate(fpsIndex);
            Utils.Singleton<PersistenceManager>.Instance.Save(PersistenceManager.Section.SETTINGS);
            UpdateFpsText();
        }
        private void UpdateFpsText()
        {
            if (fpsButton == null)
            {
                return;
            }
            var text = fpsButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text == null)
            {
                return;
            }
            var value = MelvaRex.Init.targetFPSs[Mathf.Clamp(fpsIndex, 0, MelvaRex.Init.targetFPSs.Length - 1)];
            text.text = Utils.Singleton<LocalizationManager>.Instance.Get("options.fps",
                new ValueTuple<string, string>("value", Val(value.ToString())));
        }
        /// <summary>
        /// A stepped option: how many values it has, which one is current, and how to set one.
        /// </summary>
        private sealed class OptionValue
        {
            public Func<int> count;
            public Func<int> index;
            public Action<int> set;
        }
        private enum MenuType
        {
            MAIN = 0,
            PLAY = 1,
            OPTIONS = 2,
            STORY = 3,
            SLOTS = 4,
        }
        private enum SlotsMode
        {
            NewGame = 0,
            Load = 1,
        }
        /// <summary>
        /// Registers each stepped option once. Each registered button's onClick is replaced by a
        /// fresh event that plays the click and steps the option, so earlier listeners on those
        /// buttons are dropped. ButtonSfxWiredMarker is added when missing.
        /// </summary>
        private void RegisterOptionValues()
        {
            if (_optionValuesRegistered)
            {
                return;
            }
            _optionValuesRegistered = true;
            RegisterOption(languageToggleButton,
                () => LocalizationManager.AvailableLanguages.Length,
                LanguageIndex,
                SetLanguageIndex);
            RegisterBool(dialogSpeedButton,
                () => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_DIALOG_INSTANT_TEXT,
                HandleDialogSpeedToggle);
            RegisterBool(autoDialogsButton,
                () => OptionsState.AutoAdvanceDialogsEnabled,
                HandleAutoDialogsToggle);
            RegisterBool(statsButton,
                () => MelvaRex.Stats.GameStats.CurrentConsent == MelvaRex.Stats.GameStats.Consent.Granted,
                HandleStatsToggle);
            RegisterOption(inputModeButton,
                () => InputModeOrder.Length,
                InputModeIndex,
                SetInputModeIndex);
            RegisterBool(vhsButton,
                () => OptionsState.VhsEnabled,
                HandleVhsToggle);
            RegisterOption(cursorModeButton,
                CursorModeCount,
                CursorModeIndex,
                SetCursorModeIndex);
            RegisterBool(flyingBackgroundButton,
                () => OptionsState.FlyingBackgroundEnabled,
                HandleFlyingBackgroundToggle);
            RegisterOption(resolutionButton, () =>
            {
                if (_resolutions == null || _resolutions.Length == 0)
                {
                    BuildResolutionList();
                }
                return _resolutions.Length;
            }, () => _resolutionIndex,
            SetResolutionIndex);
            RegisterOption(fullscreenButton,
                () => WindowModes.Length,
                WindowModeIndex,
                SetWindowModeIndex);
            RegisterOption(monitorButton,
                () => Mathf.Max(1, RefreshDisplays().Count),
                () => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MONITOR_INDEX,
                SetMonitorIndex);
            RegisterBool(vsyncButton,
                () => QualitySettings.vSyncCount > 0,
                HandleVSyncToggle);
            RegisterOption(fpsButton, FpsChoiceCount, FpsChoiceIndex, SetFpsChoiceIndex);
            RegisterBool(runInBackgroundButton,
                () => Application.runInBackground,
                HandleRunInBackgroundToggle);
            RegisterOption(speakerModeButton,
                () => SpeakerModeOptions.Available.Count,
                SpeakerModeIndex,
                SetSpeakerModeIndex);
            RegisterBool(muteInBackgroundButton,
                () => Utils.Singleton<PersistenceManager>.Instance.Model.SETTINGS_MUTE_IN_BACKGROUND,
                HandleMuteInBackgroundToggle);
            RegisterBool(opponentVoicesButton,
                () => OptionsState.OpponentVoicesEnabled,
                HandleOpponentVoicesToggle);
            RegisterBool(rebindSchemeSwitchButton,
                () => _rebindScheme == MelvaRex.Controls.InputScheme.Gamepad,
                ToggleRebindScheme);
            foreach (var button in _optionValues.Keys)
            {
                var captured = button;
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() =>
                {
                    if (Utils.Singleton<MelvaRex.UI.UiSfx>.Instance != null)
                    {
                        Utils.Singleton<MelvaRex.UI.UiSfx>.Instance.PlayClick();
                    }
                    StepOptionFromClick(captured);
                });
                if (button.GetComponent<ButtonSfxWiredMarker>() == null)
                {
                    button.gameObject.AddComponent<ButtonSfxWiredMarker>();
                }
            }
            RefreshOptionArrows();
        }
        /// <summary>
        /// Mouse clicks step back on the left half of the button and forward on the right half.
        /// Other submits flip a two-value option and step others forward; at the last value a
        /// forward step does nothing, because StepOption does not wrap.
        /// </summary>
        private void StepOptionFromClick(Button button)
        {
            if (!_optionValues.TryGetValue(button, out var option))
            {
                return;
            }
            var direction = 1;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null && (mouse.leftButton.wasReleasedThisFrame || mouse.leftButton.wasPressedThisFrame))
            {
                var rect = (RectTransform)button.transform;
                var canvas = button.GetComponentInParent<Canvas>();
                var cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.rootCanvas.worldCamera : null;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, mouse.position.ReadValue(), cam, out var local))
                {
                    direction = local.x < rect.rect.center.x ? -1 : 1;
                }
            }
            else if (option.count() == 2)
            {
                direction = option.index() == 0 ? 1 : -1;
            }
            StepOption(button, direction);
        }
        private void RegisterOption(Button button, Func<int> count, Func<int> index, Action<int> set)
        {
            if (button == null)
            {
                return;
            }
            _optionValues[button] = new OptionValue { count = count, index = index, set = set };
        }
        /// <summary>
        /// A bool as a two-value option: index 1 means on, and setting calls the toggle only when
        /// the wanted state differs.
        /// </summary>
        private void RegisterBool(Button button, Func<bool> isOn, Action toggle)
        {
            RegisterOption(button, () => 2, () => isOn() ? 1 : 0,
                (i) =>
                {
                    var want = i == 1;
                    if (want != isOn())
                    {
                        toggle();
                    }
                });
        }
        /// <summary>
        /// Steps without wrapping. With 3 values at index 2, +1 clamps to 2, nothing changes and
        /// the result is false. Non-interactable buttons and options with one value or fewer are
        /// ignored.
        /// </summary>
        private bool StepOption(Button button, int direction)
        {
            if (button == null || !button.interactable)
            {
                return false;
            }
            if (!_optionValues.TryGetValue(button, out var option))
            {
                return false;
            }
            var count = option.count();
            if (count <= 1)
            {
                return false;
            }
            var current = Mathf.Clamp(option.index(), 0, count - 1);
            var next = Mathf.Clamp(current + direction, 0, count - 1);
            if (next == current)
            {
                return false;
            }
            option.set(next);
            RefreshOptionArrows();
            return true;
        }
        /// <summary>
        /// Updates each registered button's OptionArrows with its clamped index and count.
        /// </summary>
        private void RefreshOptionArrows()
        {
            foreach (var kvp in _optionValues)
            {
                if (kvp.Key == null)
                {
                    continue;
                }
                var arrows = kvp.Key.GetComponent<MelvaRex.UI.OptionArrows>();
                if (arrows == null)
                {
                    continue;
                }
                var count = kvp.Value.count();
                arrows.Refresh(Mathf.Clamp(kvp.Value.index(), 0, Mathf.Max(0, count - 1)), count);
            }
        }
        /// <summary>
        /// Runs in unscaled time so the fade works while the game is paused, and ends at exactly 1.
        /// </summary>
        private IEnumerator FadeInRoutine()
        {
            var t = 0f;
            while (t < fadeInDuration)
            {
                t += Time.unscaledDeltaTime;
                rootCanvasGroup.alpha = Mathf.Clamp01(t / fadeInDuration);
                yield return null;
            }
            rootCanvasGroup.alpha = 1f;
        }
        /// <summary>
        /// Leaving options remembers the cursor and resets its tab marker so the next visit
        /// restores it. Any running panel switch is stopped before the new one starts.
        /// </summary>
        private void SwitchMenu(MenuType menuType)
        {
            if (currentMenuType == MenuType.OPTIONS && menuType != MenuType.OPTIONS)
            {
                // Puvodni stav kurzoru (pred vypinacem panelu) je jeste svezi - zapamatuje se
                // pro navrat na Options (vstup na ulozenou polozku).
                RememberOptionsCursor();
                _optionsCursorTab = -1;
            }
            if (_menuSwitchRoutine != null)
            {
                StopCoroutine(_menuSwitchRoutine);
            }
            _menuSwitchRoutine = StartCoroutine(SwitchMenuRoutine(menuType));
        }
        /// <summary>
        /// Jumps to the main panel at once: stops a running switch, rests and toggles every panel,
        /// shows the logo, rebuilds the main cursor and makes the cursors ignore the mouse until it
        /// moves.
        /// </summary>
        private void ResetToMainMenuInstantly()
        {
            if (_menuSwitchRoutine != null)
            {
                StopCoroutine(_menuSwitchRoutine);
                _menuSwitchRoutine = null;
            }
            foreach (MenuType menuType in Enum.GetValues(typeof(MenuType)))
            {
                var panel = PanelFor(menuType);
                if (panel == null)
                {
                    continue;
                }
                RestPanel(panel);
                panel.SetActive(menuType == MenuType.MAIN);
            }
            currentMenuType = MenuType.MAIN;
            RefreshBackHint(MenuType.MAIN);
            SetLogoVisible(true);
            RefreshSubmenuCursor(mainPanel);
            foreach (var cursor in GetComponentsInChildren<MenuCursorController>(true))
            {
                cursor.IgnoreMouseUntilMoved();
            }
        }
        /// <summary>
        /// Returns the recorded rest position, recording the current one on first use.
        /// </summary>
        private Vector2 PanelRestPosition(RectTransform rt)
        {
            if (!_panelRestPositions.TryGetValue(rt, out var rest))
            {
                rest = rt.anchoredPosition;
                _panelRestPositions[rt] = rest;
            }
            return rest;
        }
        /// <summary>
        /// Panel switch. The old panel fades out while sliding 30 units down over 0.18 s, and the
        /// logo leaves in parallel for OPTIONS and SLOTS. The old panel is then put back at rest,
        /// panels are toggled and refreshed, and the new panel eases in from 30 units above. The
        /// options cursor is rebuilt only once the animation has finished.
        /// </summary>
        private IEnumerator SwitchMenuRoutine(MenuType menuType)
        {
            var fromPanel = PanelFor(currentMenuType);
            var toPanel = PanelFor(menuType);
            if (toPanel == null)
            {
                yield break;
            }
            Coroutine logoLeaving = null;
            if ((menuType == MenuType.OPTIONS || menuType == MenuType.SLOTS) && logoObject != null && logoObject.activeSelf)
            {
                var logoEffect = logoObject.GetComponent<EntranceEffect>();
                if (logoEffect != null)
                {
                    if (_logoRoutine != null)
                    {
                        StopCoroutine(_logoRoutine);
                        _logoRoutine = null;
                    }
                    logoLeaving = StartCoroutine(logoEffect.PlayOut(menuAnimationSpeed));
                }
            }
            CanvasGroup fromGroup = null;
            RectTransform fromRt = null;
            Vector2 fromRest = Vector2.zero;
            if (fromPanel != toPanel && fromPanel.activeSelf)
            {
                fromGroup = fromPanel.GetComponent<CanvasGroup>();
                fromRt = (RectTransform)fromPanel.transform;
                fromRest = PanelRestPosition(fromRt);
                var leave = 0f;
                var leaveDuration = 0.18f;
                while (leave < leaveDuration)
                {
                    leave += Time.unscaledDeltaTime;
                    var leaveT = Mathf.Clamp01(leave / leaveDuration);
                    if (fromGroup != null)
                    {
                        fromGroup.alpha = 1f - leaveT;
                    }
                    fromRt.anchoredPosition = fromRest + new Vector2(0f, -30f * leaveT);
                    yield return null;
                }
                if (fromGroup != null)
                {
                    fromGroup.alpha = 0f;
                }
            }
            // The panels are switched only after the logo has finished leaving.
            if (logoLeaving != null)
            {
                yield return logoLeaving;
            }
            if (fromRt != null)
            {
                fromRt.anchoredPosition = fromRest;
                if (fromGroup != null)
                {
                    fromGroup.alpha = 1f;
                }
            }
            mainPanel.SetActive(menuType == MenuType.MAIN);
            playPanel.SetActive(menuType == MenuType.PLAY);
            optionsPanel.SetActive(menuType == MenuType.OPTIONS);
            if (storyPanel != null)
            {
                storyPanel.SetActive(menuType == MenuType.STORY);
            }
            if (slotsPanel != null)
            {
                slotsPanel.SetActive(menuType == MenuType.SLOTS);
            }
            currentMenuType = menuType;
            if (menuType == MenuType.OPTIONS && ControlsGroupObject != null && ControlsGroupObject.activeInHierarchy)
            {
                RefreshRebindScrollLayout();
            }
            RefreshBackHint(menuType);
            if (menuType == MenuType.STORY)
            {
                RefreshStoryPanel();
            }
            if (menuType == MenuType.SLOTS)
            {
                RefreshSlotsPanel();
            }
            if (menuType == MenuType.MAIN || menuType == MenuType.PLAY)
            {
                RefreshSubmenuCursor(PanelFor(menuType));
            }
            foreach (var cursor in GetComponentsInChildren<MenuCursorController>(true))
            {
                cursor.IgnoreMouseUntilMoved();
            }
            SetLogoVisible(menuType != MenuType.OPTIONS && menuType != MenuType.SLOTS);
            var toGroup = toPanel.GetComponent<CanvasGroup>();
            var toRt = (RectTransform)toPanel.transform;
            var toRest = PanelRestPosition(toRt);
            if (toGroup != null)
            {
                toGroup.alpha = 0f;
            }
            toRt.anchoredPosition = toRest + new Vector2(0f, 30f);
            var t = 0f;
            var duration = 0.18f;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                var u = Mathf.Clamp01(t / duration);
                // Ease-out: u = 0.5 gives 1 - 0.25 = 0.75, so most of the move happens early.
                var eased = 1f - (1f - u) * (1f - u);
                if (toGroup != null)
                {
                    toGroup.alpha = eased;
                }
                toRt.anchoredPosition = Vector2.Lerp(toRest + new Vector2(0f, 30f), toRest, eased);
                yield return null;
            }
            toRt.anchoredPosition = toRest;
            if (toGroup != null)
            {
                toGroup.alpha = 1f;
            }
            if (menuType == MenuType.OPTIONS)
            {
                RebuildOptionsCursorEntries();
            }
            _menuSwitchRoutine = null;
        }
        public void HandlePlayButton()
        {
            SwitchMenu(MenuType.PLAY);
        }

        /// <summary>
        /// Buttons that are locked in demo builds for each menu; other menus have none.
        /// </summary>
        private Button[] DemoLockedButtons(MenuType menu)
        {
            if (menu == MenuType.PLAY)
            {
                return new[] { neverEndingButton, playerVsCpuButton, playerVsPlayerButton, networkButton };
            }
            if (menu == MenuType.MAIN)
            {
                return new[] { creditsButton, levelEditorButton };
            }
            return Array.Empty<Button>();
        }
        /// <summary>
        /// Applies the demo locks to the play submenu and main menu buttons; outside a demo build
        /// this unlocks them and hides their icons.
        /// </summary>
        private void ApplyPlaySubmenuDemoLocks()
        {
            var demo = MelvaRex.Init.IsDemoVersion;
            ApplyDemoLocksTo(DemoLockedButtons(MenuType.PLAY), demo);
            ApplyDemoLocksTo(DemoLockedButtons(MenuType.MAIN), demo);
        }
        /// <summary>
        /// In a demo build, each locked button is made non-interactable and its label dimmed to
        /// 50/255 alpha. A LockIcon is created when missing, anchored at the button center with a
        /// left pivot, and PlaceLockAfterLabel moves it beside the text. Outside a demo build,
        /// labels go back to full alpha and icons are hidden. LockedButtonFeedback is added when
        /// missing.
        /// </summary>
        private void ApplyDemoLocksTo(Button[] locked, bool demo)
        {
            foreach (var button in locked)
            {
                if (button == null)
                {
                    continue;
                }
                button.interactable = !demo;
                if (button.GetComponent<LockedButtonFeedback>() == null)
                {
                    button.gameObject.AddComponent<LockedButtonFeedback>();
                }
                var lockedLabel = button.GetComponentInChildren<TMP_Text>();
                var lockedWave = button.GetComponentInChildren<WaveText>();
                SetLevelEditorLabelAlpha(lockedLabel, lockedWave, demo ? 50f / 255f : 1f);
                var icon = button.transform.Find("LockIcon");
                if (!demo)
                {
                    if (icon != null)
                    {
                        icon.gameObject.SetActive(false);
                    }
                    continue;
                }
                var created = icon == null;
                if (created)
                {
                    var go = new GameObject("LockIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
                    go.transform.SetParent(button.transform, false);
                    var image = go.GetComponent<UnityEngine.UI.Image>();
                    image.sprite = demoLockSprite;
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    icon = go.transform;
                }
                var rect = (RectTransform)icon;
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                if (created)
                {
                    rect.sizeDelta = new Vector2(30f, 30f);
                }
                icon.gameObject.SetActive(true);
            }
        }
        /// <summary>
        /// Places the icon to the right of the label's rendered text. With a text width of 200 and
        /// a 14 gap, x = 100 + 14 = 114. If the bounds are empty, the preferred width is used, and
        /// if that is also 1 or less the icon stays where it is.
        /// </summary>
        private void PlaceLockAfterLabel(Button button, RectTransform icon)
        {
            var label = button.GetComponentInChildren<TMP_Text>();
            if (label == null)
            {
                return;
            }
            var text = label.text;
            if (_lockPlacedForText.TryGetValue(icon, out var appliedFor) && appliedFor == text)
            {
                return;
            }
            label.ForceMeshUpdate();
            var width = label.textBounds.size.x;
            if (width <= 1f)
            {
                width = label.GetPreferredValues().x;
            }
            if (width <= 1f)
            {
                return;
            }
            icon.anchoredPosition = new Vector2(width * 0.5f + lockTextGap, 0f);
            _lockPlacedForText[icon] = text;
        }
        /// <summary>
        /// Swings each visible lock by a sine of unscaled time, offset by a phase from the button's
        /// name so locks do not move together. With 9 degrees the angle stays between -9 and 9.
        /// </summary>
        private void TickLockWobble()
        {
            var phase = Time.unscaledTime * lockWobbleSpeed * Mathf.PI * 2f;
            foreach (var menu in new[] { MenuType.MAIN, MenuType.PLAY })
            {
                foreach (var button in DemoLockedButtons(menu))
                {
                    if (button == null)
                    {
                        continue;
                    }
                    var icon = button.transform.Find("LockIcon") as RectTransform;
                    if (icon == null || !icon.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    PlaceLockAfterLabel(button, icon);
                    if (lockTiltDegrees <= 0f)
                    {
                        continue;
                    }
                    var sin = lockWobbleSpeed > 0f ? Mathf.Sin(phase + LockWobblePhase(button.gameObject.name)) : 0f;
                    icon.localRotation = Quaternion.Euler(0f, 0f, lockTiltDegrees * sin);
                }
            }
        }
        /// <summary>
        /// Deterministic phase from a name: a 17/31 string hash with unchecked overflow, the sign
        /// bit cleared, then taken modulo 1000 and scaled to the range 0 to just under 2π.
        /// </summary>
        private static float LockWobblePhase(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0f;
            }
            var hash = 17;
            for (var i = 0; i < name.Length; i++)
            {
                unchecked
                {
                    hash = hash * 31 + name[i];
                }
            }
            hash &= 0x7FFFFFFF;
            return (hash % 1000) / 1000f * Mathf.PI * 2f;
        }
        /// <summary>
        /// Opens the story submenu for "Story". Any other mode sets story mode (NeverEnding, or
        /// deactivated) and switches to the game screen.
        /// </summary>
        private void HandlePlaySubmenuButton(string modeName)
        {
            DebugGameUtils.LogScreen("Play mode selected: " + modeName);
            if (modeName == "Story")
            {
                SwitchMenu(MenuType.STORY);
                return;
            }
            if (modeName == "NeverEnding")
            {
                Utils.Singleton<StoryModeManager>.Instance.StartStory(StoryModeManager.Mode.NeverEnding);
            }
            else
            {
                Utils.Singleton<StoryModeManager>.Instance.Deactivate();
            }
            Utils.Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.GAME, ScreenManager.TransitionType.FADE);
        }
        /// <summary>
        /// True when any of the SaveSlotData.SlotCount slots exists.
        /// </summary>
        private bool AnySlotUsed()
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            if (persistence == null)
            {
                return false;
            }
            for (var i = 1; i <= SaveSlotData.SlotCount; i++)
            {
                if (persistence.SlotExists(i))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Continue is shown only when ContinueSlot finds a slot, and Load only when a slot exists.
        /// The buttons are then restacked and the cursor rebuilt so no gap is left.
        /// </summary>
        private void RefreshStoryPanel()
        {
            var persistence = Utils.Singleton<PersistenceManager>.Instance;
            var continueSlot = ContinueSlot();
            var hasContinue = continueSlot >= 1;
            if (storyContinueButton != null)
            {
                storyContinueButton.gameObject.SetActive(hasContinue);
            }
            if (storyLoadButton != null)
            {
                storyLoadButton.gameObject.SetActive(AnySlotUsed());
            }
            LayoutStoryPanel();
            RefreshSubmenuCursor(storyPanel);
        }
        /// <summary>
        /// Restacks the active button children of the story panel. They are sorted top to bottom by
        /// their current y, so order is kept across calls, and then placed from -20 downward in
        /// 60-unit steps: two visible buttons end at -20 and -80.
        /// </summary>
        private void LayoutStoryPanel()
        {
            if (storyPanel == null)
            {
                return;
            }
            var visible = new List<RectTransform>();
            foreach (Transform child in storyPanel.transform)
            {
                if (child.GetComponent<Button>() == null || !child.gameObject.activeSelf)
                {
                    continue;
                }
                visible.Add((RectTransform)child);
            }
            visible.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));
            for (var i = 0; i < visible.Count; i++)
            {
                visible[i].anchoredPosition = new Vector2(
                    visible[i].anchoredPosition.x,
                    SubmenuFirstButtonY - SubmenuButtonStep * i);
            }
        }
    }
}
