/*
 * Loads, edits, test-plays and saves number-matrix levels inside the game. Init gathers story
 * levels and ExternalLevelStore levels, builds the palettes and opens a level. SelectLevel clones
 * the chosen source level into _current; every edit handler changes that clone, and HandleSave
 * writes it to the store and copies it back into the source. Palette clicks set the brush fields,
 * and cell clicks apply the brush to explicitCells, a row-major list of rows*columns CellDef
 * entries. A JSON snapshot taken on load and save drives the unsaved-changes prompt, while a
 * separate compact string format backs a bounded undo/redo of cell contents only.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MelvaRex.Controls;
using MelvaRex.Sound;
using MelvaRex.UI;
using MelvaRex.UI.Dialog;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens
{
    /// <summary>
    /// In-game visual editor for LevelData assets.
    /// </summary>
    public class LevelEditorScreen : BaseScreen
    {
        /// <summary>
        /// Returns Type.LEVEL_EDITOR for the BaseScreen contract; HandleTest and HandleBack switch
        /// to other Type values.
        /// </summary>
        public override Type type { get { return Type.LEVEL_EDITOR; } }

        // ---- Inspector references ----
        [SerializeField] private Button backButton;
        [SerializeField] private TMP_Dropdown levelDropdown;
        [Header("Select Level dialog")]
        [SerializeField] private Button selectLevelButton;
        [SerializeField] private GameObject selectLevelDialog;
        [SerializeField] private Transform selectLevelContent;
        [SerializeField] private GameObject selectLevelRowTemplate;
        [SerializeField] private Button selectLevelCloseButton;
        /// <summary>
        /// Row objects spawned in the select-level dialog. RefreshSelectLevelDialogList destroys
        /// them all and rebuilds from _levels each time, so their order follows _levels.
        /// </summary>
        readonly List<GameObject> _selectLevelRows = new List<GameObject>();
        /// <summary>
        /// Per-row data the highlight pass needs: the level the row opens, its background Image,
        /// the template colour to restore when the row stops being the open level, and the name
        /// text that gets the opened suffix appended.
        /// </summary>
        class SelectLevelRowInfo
        {
            public LevelData level;
            public Image background;
            public Color baseColor;
            public TMP_Text nameText;
        }
        /// <summary>
        /// Kept in the same order as _selectLevelRows and _levels. HandleSelectLevelDialogKeys
        /// walks it by index for Up/Down, and RefreshSelectLevelHighlights walks it to recolour
        /// rows.
        /// </summary>
        readonly List<SelectLevelRowInfo> _selectLevelRowInfos = new List<SelectLevelRowInfo>();
        [Tooltip("Tlacitko nahore v dialogu, ktere prepina rezim presunu (PROHODIT / VLOZIT).")]
        [SerializeField] private Button moveModeButton;
        [SerializeField] private Button newLevelButton;
        [Tooltip("Popisek na tomhle tlacitku - prepisuje se podle zvoleneho rezimu.")]
        [SerializeField] private TMP_Text moveModeLabel;
        /// <summary>
        /// Flipped by HandleToggleMoveMode. RefreshMoveModeLabel picks the label key from it.
        /// </summary>
        bool _insertMode;
        [Header("Rename popup")]
        [SerializeField] private GameObject renamePopup;
        [SerializeField] private TMP_InputField renameInputField;
        [SerializeField] private Button renameConfirmButton;
        [SerializeField] private Button renameCancelButton;
        /// <summary>
        /// Set by HandleRenameLevelFile when the popup opens and read by HandleRenameConfirm, so
        /// the popup handles one row at a time. The label is that row's file-name text, which is
        /// updated in place on confirm.
        /// </summary>
        string _renameTargetAssetPath;
        TMP_Text _renameTargetFileLabel;
        /// <summary>
        /// Every level the editor can open: story levels first, then ExternalLevelStore entries.
        /// Index i matches levelDropdown option i, which HandleLevelDropdownChanged and
        /// LoadLevelFromSelectDialog rely on. LoadAllLevels replaces the whole list.
        /// </summary>
        List<LevelData> _levels = new List<LevelData>();
        /// <summary>
        /// Distinct opponents found on story levels, sorted by asset name. Because opponentDropdown
        /// option 0 is "none", option n maps to _opponents[n - 1] in every handler that reads it.
        /// </summary>
        List<CpuOpponent> _opponents = new List<CpuOpponent>();
        [Tooltip("Aplikuje aktualne vybrane cislo/bonus na VSECHNY nebprazdne bunky.")]
        [SerializeField] private Button fillAllButton;
        [SerializeField] private Button saveButton;
        [SerializeField] private Button randomizeButton;
        [SerializeField] private Button saveAsNewButton;
        [SerializeField] private Button clearButton;
        [SerializeField] private Button fillButton;
        [SerializeField] private Button undoButton;
        [SerializeField] private Button redoButton;
        /// <summary>
        /// False until the first BuildNumberPalette call. That first call loads the saved brush
        /// from PlayerPrefs; later rebuilds keep the brush chosen during the session instead of
        /// reloading it.
        /// </summary>
        bool _paletteEverBuilt;
        /// <summary>
        /// Number tile found during BuildNumberPalette that matches the current number brush. It is
        /// consumed at the end of that method and reset to null there.
        /// </summary>
        RectTransform _pendingSelectionCursorTarget;

        [Tooltip("Uzivatelsky SharedHoverTooltip prefab - pouziva se pro napovedy v palete bonusu.")]
        public GameObject sharedHoverTooltipPrefab;
        [Tooltip("Ikonka (flaska) pro Baby Rage bonus - stejny sprite jako v realne hre.")]
        [SerializeField] private Sprite ultimateBonusIcon;
        [Tooltip("Ikonka pro Bomb bonus - stejny sprite jako v realne hre.")]
        [SerializeField] private Sprite bombBonusIcon;
        [Tooltip("Ikonka pro Diamond bonus - stejny sprite jako v realne hre.")]
        [SerializeField] private Sprite diamondBonusIcon;
        [Tooltip("Ikonka pro TNT bonus - stejny sprite jako v realne hre.")]
        [SerializeField] private Sprite tntBonusIcon;
        [Tooltip("Ikonka pro Teleport bonus - stejny sprite jako v realne hre (icons_8).")]
        [SerializeField] private Sprite teleportBonusIcon;
        [SerializeField] private Sprite swapBonusIcon;
        [SerializeField] private Sprite lightningBonusIcon;
        [SerializeField] private Sprite finishBonusIcon;
        [SerializeField] private Sprite convertBonusIcon;
        [SerializeField] private Sprite pawBonusIcon;

        // Maps a palette bonusTypeIndex to the icon sprite shown on the number matrix.
        private Sprite GetEditorBonusIconFor(int bonusTypeIndex)
        {
            // Ten checks run in order. Any index without a sprite here returns null, and
            // RefreshCellVisual and BuildBonusPalette then fall back to showing the bonus name as
            // text.
            if (bonusTypeIndex == LevelData.UltimateBonusTypeIndex) return ultimateBonusIcon;   // Baby Rage
            if (bonusTypeIndex == LevelData.BombBonusTypeIndex) return bombBonusIcon;       // Bomb
            if (bonusTypeIndex == LevelData.DiamondBonusTypeIndex) return diamondBonusIcon;    // Diamond
            if (bonusTypeIndex == LevelData.TntBonusTypeIndex) return tntBonusIcon;        // TNT
            if (bonusTypeIndex == LevelData.TeleportBonusTypeIndex) return teleportBonusIcon;   // Teleport
            if (bonusTypeIndex == LevelData.SwapBonusTypeIndex) return swapBonusIcon;
            if (bonusTypeIndex == LevelData.LightningBonusTypeIndex) return lightningBonusIcon;
            if (bonusTypeIndex == LevelData.FinishBonusTypeIndex) return finishBonusIcon;
            if (bonusTypeIndex == LevelData.ConvertBonusTypeIndex) return convertBonusIcon;
            if (bonusTypeIndex == LevelData.PawBonusTypeIndex) return pawBonusIcon;
            return null;
        }
        [SerializeField] private Button testButton;
        [SerializeField] private Button zoomButton;
        [SerializeField] private Button tabButton;

        [SerializeField] private TMP_InputField levelNameField;
        [SerializeField] private TMP_InputField rowsField;
        [SerializeField] private TMP_InputField columnsField;
        [SerializeField] private TMP_InputField minValueField;
        [SerializeField] private TMP_InputField maxValueField;
        [SerializeField] private TMP_Dropdown difficultyDropdown;
        [SerializeField] private TMP_Dropdown opponentDropdown;
        [SerializeField] private Toggle randomNumbersToggle;
        [Tooltip("Zapnute = vestaveny level (jen v editoru), vypnute = vlastni/sdilitelny level hrace.")]
        [SerializeField] private Toggle isInternalToggle;
        [SerializeField] private Toggle randomBonusesToggle;
        [Tooltip("Zapnute = tenhle level je BONUS level (otevira ho teleport, nejde prohrat, nema soupere ani kdo zacina).")]
        [SerializeField] private Toggle isBonusLevelToggle;
        [Tooltip("Kam vede teleport, ktery se PRAVE pokladá - prvni polozka = nahodny bonus level.")]
        [SerializeField] private TMP_Dropdown bonusTargetDropdown;
        /// <summary>
        /// Levels from _levels that have isBonusLevel set, sorted by name. Dropdown option i + 1 is
        /// _bonusTargets[i], because option 0 is the random entry.
        /// </summary>
        readonly List<LevelData> _bonusTargets = new List<LevelData>();
        /// <summary>
        /// Guid of the bonus level that the next painted Teleport cell should lead to; empty
        /// selects the random entry. It survives level switches and is cleared by
        /// RebuildBonusTargetDropdown when no listed bonus level carries it.
        /// </summary>
        string _selectedBonusLevelGuid = "";
        [SerializeField] private TMP_Dropdown whoStartsDropdown;
        [SerializeField] private TMP_Dropdown axisDropdown;
        [SerializeField] private TMP_InputField startRowField;
        [SerializeField] private TMP_InputField startColumnField;

        [SerializeField] private GameObject controlPanel;
        [SerializeField] private GameObject rightPanel;

        [SerializeField] private RectTransform gridContainer;

        // +/- buttons placed next to grid sides
        [Header("Tlacitka +/- kolem mrizky")]
        [SerializeField] private Button topPlusButton;
        [SerializeField] private Button topMinusButton;
        [SerializeField] private TMPro.TextMeshProUGUI topCountLabel;
        [SerializeField] private Button bottomPlusButton;
        [SerializeField] private Button bottomMinusButton;
        [SerializeField] private TMPro.TextMeshProUGUI bottomCountLabel;
        [SerializeField] private Button leftPlusButton;
        [SerializeField] private Button leftMinusButton;
        [SerializeField] private TMPro.TextMeshProUGUI leftCountLabel;
        [SerializeField] private Button rightPlusButton;
        [SerializeField] private Button rightMinusButton;
        [SerializeField] private TMPro.TextMeshProUGUI rightCountLabel;

        [Header("Zlata tlacitka +  (prida VYPLNENOU bunku - cislo 0 - misto Empty)")]
        [SerializeField] private Button topPlusFilledButton;
        [SerializeField] private Button bottomPlusFilledButton;
        [SerializeField] private Button leftPlusFilledButton;
        [SerializeField] private Button rightPlusFilledButton;

        [Header("Sipky pro posun (pan) celeho obsahu mrizky")]
        [SerializeField] private Button panUpButton;
        [SerializeField] private Button panDownButton;
        [SerializeField] private Button panLeftButton;
        [SerializeField] private Button panRightButton;
        [SerializeField] private GameObject bonusTypeTogglePrefab;
        [SerializeField] private RectTransform bonusTypeListContainer;

        [SerializeField] private RectTransform numberPaletteContainer;
        [SerializeField] private GameObject numberPaletteItemPrefab;
        [SerializeField] private RectTransform bonusPaletteContainer;
        [SerializeField] private GameObject bonusPaletteItemPrefab;
        [SerializeField] private TextMeshProUGUI selectionLabel;
        [SerializeField] private NumberMatrixCursor selectionCursor;

        // ---- Runtime state ----
        LevelData _current;
        // Reference to the actual asset, NOT a copy. Used to distinguish "the
        // level I'm editing" from levels I've left open without editing.
        LevelData _currentSourceAsset;
        /// <summary>
        /// The brush. The palette handlers keep _selectedRandom and _selectedIsEmpty mutually
        /// exclusive. With neither set, _selectedIsBonus chooses between a bonus with type index
        /// _selectedValue and a number whose sign comes from _selectedNegative. _selectedValue
        /// holds only the magnitude.
        /// </summary>
        bool _selectedIsBonus;
        int _selectedValue;
        bool _selectedNegative;
        bool _selectedIsEmpty;
        LevelData.CellType? _selectedRandom;
        bool _zoomedOut;
        /// <summary>
        /// Cell edge in UI units at normal zoom. ZoomedCellSize / FullCellSize = 0.48 is the factor
        /// that RebuildGrid and PositionGridSideButtons apply to cell size, spacing, button offsets
        /// and marker scale.
        /// </summary>
        const float FullCellSize = 100f;
        const float ZoomedCellSize = 48f;
        /// <summary>
        /// Upper bounds used by HandleDimensionsChanged and HandleGridSideButton. Both also keep at
        /// least 2 rows and 2 columns.
        /// </summary>
        const int MaxRows = 8;
        const int MaxColumns = 16;
        /// <summary>
        /// Cell objects in row-major order, so entry i displays explicitCells[i]. RebuildGrid
        /// recreates the whole list.
        /// </summary>
        readonly List<GameObject> _spawnedCells = new List<GameObject>();
        /// <summary>
        /// One count input per LevelData.BonusTypeNames entry; the list index equals the bonus type
        /// index. Each field's parent is its strip, and BuildBonusTypeToggles destroys that parent
        /// on rebuild.
        /// </summary>
        readonly List<TMP_InputField> _bonusTypeCountFields = new List<TMP_InputField>();
        /// <summary>
        /// Set by the edit handlers. ConfirmDiscardIfDirty does not read it; it recomputes
        /// dirtiness by comparing JSON with _savedSnapshotJson.
        /// </summary>
        bool _isDirty;
        /// <summary>
        /// JSON of _current at the last load or save, written by TakeSnapshot. It is compared with
        /// fresh JSON to detect unsaved changes, and RestoreSnapshot() uses it to roll back.
        /// </summary>
        string _savedSnapshotJson;
        const string LastOpenedLevelPrefsKey = "LevelEditor_LastOpenedLevelPath";
        // Reference to the CpuOpponent that was attached to the level when it was
        // last opened/saved. opponent is a Unity asset reference, so it is
        // captured separately from the JSON snapshot.
        CpuOpponent _savedSnapshotOpponent;
        /// <summary>
        /// Index of the cell under the pointer, or -1 for none. It is changed through
        /// SetHoveredCell/ClearHoveredCell and reset by RebuildGrid. The keyboard +/-/Space edits
        /// and MouseBackBlocked use it.
        /// </summary>
        int _hoveredCellIndex = -1;
        /// <summary>
        /// The undo and redo lists hold SnapshotCurrentCells strings, newest last. Undo history is
        /// capped at this count by dropping the oldest entry, and a new edit clears redo. Only cell
        /// contents are captured, not the grid size.
        /// </summary>
        const int MaxUndoSteps = 50;
        readonly List<string> _undoStack = new List<string>();
        readonly List<string> _redoStack = new List<string>();
        RectTransform _lastClickedPaletteItem;
        /// <summary>
        /// Bonus palette tiles, where index i is bonus type i; the RandomBonus tile is not in this
        /// list. The list is built once and kept across level switches, because BuildBonusPalette
        /// only repaints when the list is non-empty.
        /// </summary>
        readonly List<GameObject> _bonusPaletteItems = new List<GameObject>();
        /// <summary>
        /// Latest tile for each random brush type. BuildNumberPalette recreates the RandomAny and
        /// RandomNumber tiles on every rebuild and overwrites their entries; the RandomBonus entry
        /// comes from the one-time bonus palette build.
        /// </summary>
        readonly Dictionary<LevelData.CellType, RectTransform> _randomPaletteItems = new Dictionary<LevelData.CellType, RectTransform>();
        // Persisted per-device as "last selection" so the editor reopens with the same
        // brush (number / bonus type / empty) the player had active when they closed it.
        const string PrefsSelectedIsBonus = "LevelEditor_SelectedIsBonus";
        const string PrefsSelectedValue = "LevelEditor_SelectedValue";
        const string PrefsSelectedNegative = "LevelEditor_SelectedNegative";
        const string PrefsSelectedIsEmpty = "LevelEditor_SelectedIsEmpty";
        /// <summary>
        /// Stores the CellType as an int, or -1 when no random brush is active.
        /// LoadLastSelectionPrefs accepts a stored value only if LevelData.IsRandomCell approves
        /// it.
        /// </summary>
        const string PrefsSelectedRandom = "LevelEditor_SelectedRandom";
        /// <summary>
        /// Alternation state for ComputeGrowthOffset. Each single-step change typed into the
        /// rows/columns fields lands on the start side (left/top) while the flag is true, then the
        /// flag flips. SelectLevel resets both flags to true.
        /// </summary>
        bool _nextColumnGoesLeft = true;
        bool _nextRowGoesTop = true;

        private AudioClip menuMusicClip
        {
            get { return GameSounds.Instance.levelEditorMusic; }
        }

        private AudioClip cellChangeSound
        {
            get { return GameSounds.Instance.editorCellChange; }
        }

        /// <summary>
        /// Wires every button and field to its handler once. Core controls are used directly and
        /// must be assigned in the Inspector; the optional ones are null-checked. Text fields use
        /// onEndEdit, so a value is applied when editing ends, not on every keystroke.
        /// </summary>
        public void Awake()
        {
            backButton.onClick.AddListener(HandleBack);
            newLevelButton.onClick.AddListener(HandleNewLevel);
            saveButton.onClick.AddListener(HandleSave);
            randomizeButton.onClick.AddListener(HandleRandomize);
            saveAsNewButton.onClick.AddListener(HandleSaveAsNew);
            clearButton.onClick.AddListener(HandleClear);
            if (fillButton != null) fillButton.onClick.AddListener(HandleFill);
            if (undoButton != null) undoButton.onClick.AddListener(Undo);
            if (redoButton != null) redoButton.onClick.AddListener(Redo);
            testButton.onClick.AddListener(HandleTest);
            zoomButton.onClick.AddListener(HandleZoomToggle);
            tabButton.onClick.AddListener(HandleTabToggle);
            levelDropdown.onValueChanged.AddListener(HandleLevelDropdownChanged);
            if (selectLevelButton != null)
            {
                selectLevelButton.onClick.AddListener(HandleOpenSelectLevelDialog);
            }
            if (selectLevelCloseButton != null)
            {
                selectLevelCloseButton.onClick.AddListener(HandleCloseSelectLevelDialog);
            }
            if (moveModeButton != null)
            {
                moveModeButton.onClick.AddListener(HandleToggleMoveMode);
            }
            if (renameConfirmButton != null)
            {
                renameConfirmButton.onClick.AddListener(HandleRenameConfirm);
            }
            if (renameCancelButton != null)
            {
                renameCancelButton.onClick.AddListener(HandleRenameCancel);
            }
            if (fillAllButton != null)
            {
                fillAllButton.onClick.AddListener(HandleFillAll);
            }

            // Rozmery a min/max se propisuji hned v onEndEdit.
            rowsField.onEndEdit.AddListener(_ => HandleDimensionsChanged());
            columnsField.onEndEdit.AddListener(_ => HandleDimensionsChanged());
            minValueField.onEndEdit.AddListener(_ => HandleValueRangeChanged());
            maxValueField.onEndEdit.AddListener(_ => HandleValueRangeChanged());
            opponentDropdown.onValueChanged.AddListener(HandleOpponentDropdownChanged);
            difficultyDropdown.onValueChanged.AddListener(HandleDifficultyDropdownChanged);
            levelNameField.onEndEdit.AddListener(HandleLevelNameChanged);
            isInternalToggle.onValueChanged.AddListener(HandleIsInternalToggleChanged);
            randomBonusesToggle.onValueChanged.AddListener(HandleRandomBonusesToggleChanged);
            if (isBonusLevelToggle != null)
            {
                isBonusLevelToggle.onValueChanged.AddListener(HandleIsBonusLevelToggleChanged);
            }
            if (bonusTargetDropdown != null)
            {
                bonusTargetDropdown.onValueChanged.AddListener(HandleBonusTargetDropdownChanged);
            }
            randomNumbersToggle.onValueChanged.AddListener(HandleRandomNumbersToggleChanged);

            // Grid side +/- buttons
            if (topPlusButton != null) topPlusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Top, true));
            if (topMinusButton != null) topMinusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Top, false));
            if (bottomPlusButton != null) bottomPlusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Bottom, true));
            if (bottomMinusButton != null) bottomMinusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Bottom, false));
            if (leftPlusButton != null) leftPlusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Left, true));
            if (leftMinusButton != null) leftMinusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Left, false));
            if (rightPlusButton != null) rightPlusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Right, true));
            if (rightMinusButton != null) rightMinusButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Right, false));
            if (topPlusFilledButton != null) topPlusFilledButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Top, true, fillWithZero: true));
            if (bottomPlusFilledButton != null) bottomPlusFilledButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Bottom, true, fillWithZero: true));
            if (leftPlusFilledButton != null) leftPlusFilledButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Left, true, fillWithZero: true));
            if (rightPlusFilledButton != null) rightPlusFilledButton.onClick.AddListener(() => HandleGridSideButton(GridSide.Right, true, fillWithZero: true));

            // Pan buttons shift the whole cell content by one position without changing the size,
            // see HandlePanGrid.
            if (panUpButton != null) panUpButton.onClick.AddListener(() => HandlePanGrid(PanDirection.Up));
            if (panDownButton != null) panDownButton.onClick.AddListener(() => HandlePanGrid(PanDirection.Down));
            if (panLeftButton != null) panLeftButton.onClick.AddListener(() => HandlePanGrid(PanDirection.Left));
            if (panRightButton != null) panRightButton.onClick.AddListener(() => HandlePanGrid(PanDirection.Right));
        }

        /// <summary>
        /// Redraws every cell because RefreshCellVisual shows Number cells of a per-play randomized
        /// level as a badge instead of their value.
        /// </summary>
        private void HandleRandomNumbersToggleChanged(bool on)
        {
            if (_current == null) return;
            _current.randomizeNumbersEachPlay = on;
            _isDirty = true;
            RefreshAllCellVisuals();
        }

        private void HandleOpponentDropdownChanged(int value)
        {
            if (_current == null) return;
            // Option 0 means no opponent and option n maps to _opponents[n - 1]. An index past the
            // list also yields null.
            _current.opponent = value > 0 && value - 1 < _opponents.Count ? _opponents[value - 1] : null;
            _isDirty = true;
        }

        private void HandleDifficultyDropdownChanged(int value)
        {
            if (_current == null) return;
            // The dropdown index is cast straight to the enum, so the option order must match the
            // Difficulty enum order. LoadOpponents relabels the options in that same order.
            _current.difficulty = (NumberMatrixGame.Difficulty)value;
            _isDirty = true;
        }

        private void HandleLevelNameChanged(string value)
        {
            if (_current == null) return;
            _current.levelName = value;
            _isDirty = true;
        }

        private void HandleIsInternalToggleChanged(bool on)
        {
            if (_current == null) return;
            _current.isInternal = on;
            _isDirty = true;
        }

        private void HandleRandomBonusesToggleChanged(bool on)
        {
            if (_current == null) return;
            _current.randomizeBonusesEachPlay = on;
            _isDirty = true;
            // The bonus count fields are greyed out unless bonuses are randomized per play.
            RefreshBonusTypeTogglesInteractable(on);
        }

        private void HandleIsBonusLevelToggleChanged(bool on)
        {
            if (_current == null) return;
            _current.isBonusLevel = on;
            _isDirty = true;
            // The target list is rebuilt from the isBonusLevel flags of the entries in _levels.
            // Those entries are the loaded source levels, not the _current clone, so an unsaved
            // flag change here reaches them only after HandleSave copies it back.
            RefreshBonusLevelDependentFields();
            RebuildBonusTargetDropdown();
        }

        /// Bonus level nema "kdo zacina" - "Who starts" se v tom pripade disabluje.
        private void RefreshBonusLevelDependentFields()
        {
            bool on = _current != null && _current.isBonusLevel;
            // Only the interactable state changes. whoStarts keeps its stored value, and
            // ApplyFieldsToCurrent still writes the dropdown value back.
            if (whoStartsDropdown != null) whoStartsDropdown.interactable = !on;
        }

        /// Dropdown "kam vede ten teleport" - nahodny bonus level / levely s isBonusLevel.
        private void RebuildBonusTargetDropdown()
        {
            // Option 0 is the localized random entry, with fallback text when no
            // LocalizationManager exists. Each bonus level follows, listed by its name or by its
            // guid when unnamed.
            if (bonusTargetDropdown == null) return;
            _bonusTargets.Clear();
            foreach (LevelData level in _levels)
            {
                if (level != null && level.isBonusLevel) _bonusTargets.Add(level);
            }
            // Ordinal sort, so the order does not depend on culture. Null names sort as empty
            // strings.
            _bonusTargets.Sort((a, b) => string.CompareOrdinal(a.levelName ?? "", b.levelName ?? ""));

            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            bonusTargetDropdown.options.Clear();
            bonusTargetDropdown.options.Add(new TMP_Dropdown.OptionData(loc != null ? loc.Get("editor.bonus_target_random") : "nahodny bonus level"));
            foreach (LevelData level in _bonusTargets)
            {
                bonusTargetDropdown.options.Add(new TMP_Dropdown.OptionData(string.IsNullOrEmpty(level.levelName) ? level.guid : level.levelName));
            }

            // Trace: with targets [A, B] and the stored guid equal to B's, the loop stops at i = 1
            // and idx becomes 2, which is B's option. With no match idx stays 0 and the stored
            // guid is dropped, so later teleport paints use the random entry.
            int idx = 0;
            if (!string.IsNullOrEmpty(_selectedBonusLevelGuid))
            {
                for (int i = 0; i < _bonusTargets.Count; i++)
                {
                    if (_bonusTargets[i].guid == _selectedBonusLevelGuid) { idx = i + 1; break; }
                }
                // Selected target no longer valid (e.g., unflagged) - clear it.
                if (idx == 0) _selectedBonusLevelGuid = "";
            }
            // Set without notify so HandleBonusTargetDropdownChanged does not run again; the guid
            // was already kept or cleared above.
            bonusTargetDropdown.SetValueWithoutNotify(idx);
            bonusTargetDropdown.RefreshShownValue();
            RefreshBonusTargetInteractable();
        }

        /// Bake the currently selected target guid only for teleport paint.
        private string BonusGuidForPaintedCell()
        {
            // Returns an empty string for every brush except the Teleport bonus, so painting any
            // other bonus also clears an earlier target guid on that cell. For Teleport it returns
            // the dropdown's guid, where empty means a random bonus level.
            if (!_selectedIsBonus || _selectedValue != LevelData.TeleportBonusTypeIndex) return "";
            return _selectedBonusLevelGuid;
        }

        private void HandleBonusTargetDropdownChanged(int value)
        {
            // Option 0 or an index past the list stores an empty guid (random target). This
            // affects only cells painted afterwards; teleport cells already on the grid keep their
            // guid.
            _selectedBonusLevelGuid = value > 0 && value - 1 < _bonusTargets.Count
                ? _bonusTargets[value - 1].guid
                : "";
        }

        /// Dropdown jen na Teleport paintbrush (jsou-li selected type + value), jinak disabled.
        private void RefreshBonusTargetInteractable()
        {
            if (bonusTargetDropdown == null) return;
            bool isTeleportSelected = _selectedIsBonus && _selectedValue == LevelData.TeleportBonusTypeIndex;
            // Only a Teleport bonus brush can use the target, so the dropdown is locked for every
            // other brush.
            bonusTargetDropdown.interactable = isTeleportSelected;
        }

        /// Suppresses cell painting after the editor screen becomes visible until the
        /// mouse button is released, so the press that left the previous screen
        /// doesn't paint the cell under the cursor.
        bool _suppressCellInputBriefly;
        public bool AcceptsCellInput { get { return !_suppressCellInputBriefly; } }

        /// <summary>
        /// Checks the left button once per frame and yields until it is up. With no mouse device,
        /// the flag is cleared in the same frame it was set.
        /// </summary>
        private IEnumerator SuppressCellInputUntilMouseReleased()
        {
            _suppressCellInputBriefly = true;
            // Wait until the mouse button is actually released before accepting cell input.
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                while (mouse.leftButton.isPressed)
                {
                    yield return null;
                }
            }
            _suppressCellInputBriefly = false;
        }

        /// <summary>
        /// Levels and opponents are loaded before the dropdowns and palettes are built, and the
        /// first BuildNumberPalette (which loads the saved brush) runs before any level is
        /// selected. If the previous source level is still listed, the existing _current clone is
        /// kept as it is, including unsaved edits, and only the UI is rebuilt. Otherwise the first
        /// level is selected, or a new one is created.
        /// </summary>
        public override void Init(System.Action completed)
        {
            StartCoroutine(SuppressCellInputUntilMouseReleased());
            Singleton<ScreenMusicPlayer>.Instance.Play(menuMusicClip, true);

            LoadAllLevels();
            LoadOpponents();
            RefreshLevelDropdown();

            BuildBonusTypeToggles();
            BuildNumberPalette();
            BuildBonusPalette();

            if (controlPanel != null) controlPanel.SetActive(true);
            if (rightPanel != null) rightPanel.SetActive(true);

            // Prefer keeping the level that was already open when we left the editor.
            if (_currentSourceAsset != null && _levels.Contains(_currentSourceAsset))
            {
                RefreshFieldsFromCurrent();
                RefreshBonusTypeToggles();
                BuildNumberPalette();
                RebuildGrid();
            }
            else
            {
                if (_levels.Count > 0)
                {
                    SelectLevel(_levels[0]);
                }
                else
                {
                    // _current is still null here, so the discard check inside HandleNewLevel
                    // finds nothing dirty and creates the level straight away.
                    HandleNewLevel();
                }
            }

            // Called synchronously; the input-suppression coroutine keeps running after it.
            completed();
        }

        void Update()
        {
            base.Update();
            // While the select-level dialog is open, keys go only to the dialog, and not even
            // there while the rename popup is on top. The return keeps the grid shortcuts below
            // from firing underneath the dialog.
            if (selectLevelDialog != null && selectLevelDialog.activeSelf)
            {
                bool renamePopupOpen = renamePopup != null && renamePopup.activeSelf;
                var modalKeyboard = KeyBinds.KeyboardFor(KeyBinds.InputContext.Modal);
                if (!renamePopupOpen && modalKeyboard != null)
                {
                    HandleSelectLevelDialogKeys(modalKeyboard);
                }
                return;
            }
            var keyboard = KeyBinds.KeyboardFor(KeyBinds.InputContext.Screen);
            if (keyboard == null) return;
            if (keyboard.tabKey.wasPressedThisFrame)
            {
                HandleTabToggle();
            }
            // Ctrl+Z and Ctrl+Y work without a hovered cell; every key after the hover check acts
            // only on the hovered cell.
            bool ctrlHeld = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            if (ctrlHeld && keyboard.zKey.wasPressedThisFrame) Undo();
            if (ctrlHeld && keyboard.yKey.wasPressedThisFrame) Redo();
            if (_current == null || _hoveredCellIndex < 0) return;
            // Steps stay within the level's min/max range, see AdjustHoveredCellValue.
            if (keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame)
            {
                AdjustHoveredCellValue(+1);
            }
            if (keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame)
            {
                AdjustHoveredCellValue(-1);
            }
            // Space clears the hovered cell back to Empty.
            if (keyboard.spaceKey.wasPressedThisFrame)
            {
                HandleCellClearClick(_hoveredCellIndex);
            }
        }

        /// <summary>
        /// Story levels come first, skipping null entries and, unless
        /// BuildVariant.ShowInternalLevels is set, internal ones. External store levels follow in
        /// the order LoadAll returns them.
        /// </summary>
        private void LoadAllLevels()
        {
            _levels = new List<LevelData>();
            if (Singleton<StoryModeManager>.Instance != null && Singleton<StoryModeManager>.Instance.levels != null)
            {
                foreach (LevelData level in Singleton<StoryModeManager>.Instance.levels)
                {
                    if (level == null) continue;
                    if (BuildVariant.ShowInternalLevels || !level.isInternal)
                    {
                        _levels.Add(level);
                    }
                }
            }

            _levels.AddRange(ExternalLevelStore.LoadAll());

            // Re-anchor _currentSourceAsset to the freshly loaded entry with the same guid.
            if (_currentSourceAsset != null && !string.IsNullOrEmpty(_currentSourceAsset.guid))
            {
                // If the reload yields a different object with the same guid, _currentSourceAsset
                // is pointed at it. Init's Contains check and the dialog highlights compare by
                // reference and would otherwise no longer find the open level.
                foreach (LevelData level in _levels)
                {
                    if (level == null || level == _currentSourceAsset) continue;
                    if (level.guid == _currentSourceAsset.guid)
                    {
                        _currentSourceAsset = level;
                        break;
                    }
                }
            }
        }

        private void LoadOpponents()
        {
            // Collects each distinct opponent referenced by a story level; external levels are not
            // scanned. An opponent that is not in this list is shown as option 0 by
            // RefreshFieldsFromCurrent.
            _opponents.Clear();
            if (Singleton<StoryModeManager>.Instance != null && Singleton<StoryModeManager>.Instance.levels != null)
            {
                foreach (LevelData level in Singleton<StoryModeManager>.Instance.levels)
                {
                    if (level != null && level.opponent != null && !_opponents.Contains(level.opponent))
                    {
                        _opponents.Add(level.opponent);
                    }
                }
            }

            // Sorted by asset name with an ordinal comparison, which sets each opponent's dropdown
            // index for this session.
            _opponents.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            opponentDropdown.options.Clear();
            opponentDropdown.options.Add(new TMP_Dropdown.OptionData(Singleton<LocalizationManager>.Instance.Get("editor.opponent_none")));
            foreach (CpuOpponent opp in _opponents)
            {
                opponentDropdown.options.Add(new TMP_Dropdown.OptionData(opp.GetLocalizedName() + "  (" + opp.name + ")"));
            }
            opponentDropdown.RefreshShownValue();

            if (difficultyDropdown != null)
            {
                // Relabels the existing options in enum order. The dropdown must already hold one
                // option per Difficulty in that order; options beyond either count are left as
                // they are.
                NumberMatrixGame.Difficulty[] diffs = (NumberMatrixGame.Difficulty[])System.Enum.GetValues(typeof(NumberMatrixGame.Difficulty));
                for (int i = 0; i < diffs.Length && i < difficultyDropdown.options.Count; i++)
                {
                    difficultyDropdown.options[i].text = NumberMatrixGame.GetDifficultyLabel(diffs[i]);
                }
                difficultyDropdown.RefreshShownValue();
            }

            LocalizeDropdown(whoStartsDropdown, new[] { "editor.who_player", "editor.who_cpu", "editor.who_random" });
            LocalizeDropdown(axisDropdown, new[] { "editor.axis_player_horizontal", "editor.axis_player_vertical", "editor.axis_random" });
        }

        private static void LocalizeDropdown(TMP_Dropdown dropdown, string[] keys)
        {
            // Replaces an option's text only when the lookup returns something other than the key
            // itself, so whenever Get returns the key unchanged the Inspector text stays.
            if (dropdown == null) return;
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            for (int i = 0; i < keys.Length && i < dropdown.options.Count; i++)
            {
                string translated = loc.Get(keys[i]);
                if (translated != keys[i]) dropdown.options[i].text = translated;
            }
            dropdown.RefreshShownValue();
        }

        private void RefreshLevelDropdown()
        {
            // Options are rebuilt in _levels order, showing levelName only. The selected index is
            // not adjusted here, so callers that append a level (CreateAndSelectNewLevel,
            // HandleSaveAsNew) set it themselves.
            levelDropdown.options.Clear();
            foreach (LevelData level in _levels)
            {
                levelDropdown.options.Add(new TMP_Dropdown.OptionData(level.levelName));
            }
            levelDropdown.RefreshShownValue();
        }

        private void HandleLevelDropdownChanged(int index)
        {
            // Out-of-range indexes are ignored; switching goes through the unsaved-changes prompt.
            if (index < 0 || index >= _levels.Count) return;
            ConfirmDiscardIfDirty(() => SelectLevel(_levels[index]));
        }

        private void HandleOpenSelectLevelDialog()
        {
            if (selectLevelDialog == null) return;
            // ModalWhileActive is added the first time the dialog opens. The list is rebuilt on
            // every open so it reflects the current _levels.
            if (selectLevelDialog.GetComponent<ModalWhileActive>() == null)
            {
                selectLevelDialog.AddComponent<ModalWhileActive>();
            }
            selectLevelDialog.SetActive(true);
            RefreshMoveModeLabel();
            RefreshSelectLevelDialogList();
        }

        private void HandleCloseSelectLevelDialog()
        {
            if (selectLevelDialog != null) selectLevelDialog.SetActive(false);
        }

        private void RefreshSelectLevelDialogList()
        {
            // Destroys the old rows, then builds one row per _levels entry from the template.
            // Child objects are found by name (LevelNameText, FileNameText, DeleteButton,
            // RenameButton), so a prefab child with any other name is simply not wired.
            if (selectLevelContent == null || selectLevelRowTemplate == null) return;

            foreach (GameObject row in _selectLevelRows)
            {
                if (row == null) continue;
                // Deactivated before Destroy because Destroy completes at the end of the frame;
                // inactive rows are left out of the forced layout rebuild below.
                row.SetActive(false);
                Destroy(row);
            }
            _selectLevelRows.Clear();
            _selectLevelRowInfos.Clear();

            foreach (LevelData level in _levels)
            {
                LevelData levelForClosure = level;
                string assetPath = AssetPathOf(level);
                string fileName = DisplayFileNameOf(level);

                GameObject row = Instantiate(selectLevelRowTemplate, selectLevelContent);
                row.SetActive(true);
                _selectLevelRows.Add(row);

                Image background = row.GetComponent<Image>();
                TMP_Text nameText = row.transform.Find("LevelNameText")?.GetComponent<TMP_Text>();
                _selectLevelRowInfos.Add(new SelectLevelRowInfo {
                    level = level,
                    background = background,
                    baseColor = background != null ? background.color : Color.white,
                    nameText = nameText,
                });
                // Shows the on-disk file name, see DisplayFileNameOf.
                TMP_Text fileNameTmp = row.transform.Find("FileNameText")?.GetComponent<TMP_Text>();
                if (fileNameTmp != null) fileNameTmp.text = fileName;

                Button rowButton = row.GetComponent<Button>();
                // The Button's own listeners are removed, and clicks go through
                // LevelEditorLevelRowClick, which reports whether the click was a double click. A
                // double click loads the level and closes the dialog; a single click loads it and
                // keeps the dialog open.
                if (rowButton != null) rowButton.onClick.RemoveAllListeners();
                LevelEditorLevelRowClick rowClick = row.GetComponent<LevelEditorLevelRowClick>();
                if (rowClick == null) rowClick = row.AddComponent<LevelEditorLevelRowClick>();
                rowClick.Init((bool isDoubleClick) => LoadLevelFromSelectDialog(levelForClosure, isDoubleClick));

                Button deleteButton = row.transform.Find("DeleteButton")?.GetComponent<Button>();
                if (deleteButton != null)
                {
                    deleteButton.onClick.RemoveAllListeners();
                    deleteButton.onClick.AddListener(() => HandleDeleteLevelFile(levelForClosure, assetPath));
                }
                Button renameButton = row.transform.Find("RenameButton")?.GetComponent<Button>();
                if (renameButton != null)
                {
                    renameButton.onClick.RemoveAllListeners();
                    renameButton.onClick.AddListener(() => HandleRenameLevelFile(assetPath, fileNameTmp));
                }

                // Hides the rename button for levels kept in the external store.
                SetupRowOrderControls(row, levelForClosure);
            }

            if (selectLevelContent != null)
            {
                RectTransform contentRt = selectLevelContent as RectTransform;
                // Forced so the new rows have their final positions in this frame.
                if (contentRt != null) LayoutRebuilder.ForceRebuildLayoutImmediate(contentRt);
            }
            RefreshSelectLevelHighlights();
        }

        private void HandleToggleMoveMode()
        {
            _insertMode = !_insertMode;
            RefreshMoveModeLabel();
        }

        private void RefreshMoveModeLabel()
        {
            if (moveModeLabel == null) return;
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            moveModeLabel.text = loc.Get(_insertMode ? "editor.move_mode_insert" : "editor.move_mode_swap");
        }

        /// Hides the rename button for levels kept in the external level store.
        private void SetupRowOrderControls(GameObject rowObj, LevelData level)
        {
            Transform renameBtn = rowObj.transform.Find("RenameButton");
            if (renameBtn != null) renameBtn.gameObject.SetActive(!IsStoreLevel(level));
        }

        private void ApplyOrderChange(int fromPosition, int toPosition)
        {
        }

        private void RefreshSelectLevelHighlights()
        {
            foreach (SelectLevelRowInfo info in _selectLevelRowInfos)
            {
                // Compared by reference with _currentSourceAsset, which is why LoadAllLevels
                // re-anchors it after a reload. The open row gets a fixed green and a localized
                // suffix; the others go back to their template colour and plain name.
                bool isActive = info.level == _currentSourceAsset;
                if (info.background != null)
                {
                    info.background.color = isActive
                        ? new Color(0.25f, 0.55f, 0.3f, 0.9f)
                        : info.baseColor;
                }
                if (info.nameText != null)
                {
                    info.nameText.text = info.level.levelName + (isActive ? "  " + Singleton<LocalizationManager>.Instance.Get("editor.opened_suffix") : "");
                }
            }
        }

        private void LoadLevelFromSelectDialog(LevelData level, bool closeDialog)
        {
            // A double click closes the dialog even when the level is already open. Loading goes
            // through the unsaved-changes prompt, and the dropdown and highlights change only once
            // that prompt lets it proceed.
            if (closeDialog) HandleCloseSelectLevelDialog();
            if (level == null || level == _currentSourceAsset) return;

            ConfirmDiscardIfDirty(() =>
            {
                SelectLevel(level);
                int idx = _levels.IndexOf(level);
                if (idx >= 0) levelDropdown.SetValueWithoutNotify(idx);
                RefreshSelectLevelHighlights();
            });
        }

        /// Up/Down in the select-level dialog picks the row above/below the currently
        /// loaded level and opens it right away; Enter/numpad-Enter closes the dialog.
        private void HandleSelectLevelDialogKeys(Keyboard kb)
        {
            // Enter only closes the dialog; the level was already loaded when it was picked.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                HandleCloseSelectLevelDialog();
                return;
            }

            int delta = 0;
            if (kb.downArrowKey.wasPressedThisFrame) delta = +1;
            else if (kb.upArrowKey.wasPressedThisFrame) delta = -1;
            if (delta == 0 || _selectLevelRowInfos.Count == 0) return;

            // Trace: rows [A, B, C] with B open and Down pressed gives currentIndex 1 and target
            // 2, so C loads. With C open the clamp keeps the target at 2 and nothing happens. If
            // the open level is in no row (-1), either arrow opens row 0.
            int currentIndex = _selectLevelRowInfos.FindIndex(r => r.level == _currentSourceAsset);
            int targetIndex = currentIndex < 0 ? 0 : Mathf.Clamp(currentIndex + delta, 0, _selectLevelRowInfos.Count - 1);
            if (targetIndex == currentIndex) return;

            LoadLevelFromSelectDialog(_selectLevelRowInfos[targetIndex].level, false);
        }

        private void HandleDeleteLevelFile(LevelData level, string assetPath)
        {
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            DialogInterface confirmDialog = null;
            // confirmDialog is assigned from this call's result and captured by the callback, so
            // the callback can close its own dialog. Declining just closes it.
            confirmDialog = Singleton<DialogManager>.Instance.ShowSystemYesNoDialog(
                loc.Get("editor.delete_confirm", ("file", DisplayFileNameOf(level))),
                null, null,
                (confirmed) =>
                {
                    Singleton<DialogManager>.Instance.CloseDialog(confirmDialog, false, null);
                    if (!confirmed) return;

                    // Captured before the reload, because LoadAllLevels can replace
                    // _currentSourceAsset with a re-anchored object.
                    bool wasCurrentAsset = _currentSourceAsset == level;
                    if (IsStoreLevel(level)) ExternalLevelStore.Delete(level);
                    FinishLevelRemoval(wasCurrentAsset);
                },
                false, false,
                loc.Get("editor.delete_title"));
        }

        private void FinishLevelRemoval(bool wasCurrentAsset)
        {
            // Rebuilds the list, dropdown and dialog rows. Only when the removed level was the
            // open one does it switch, calling SelectLevel directly without the discard prompt, so
            // unsaved edits to the deleted level are dropped.
            LoadAllLevels();
            RefreshLevelDropdown();
            RefreshSelectLevelDialogList();

            if (!wasCurrentAsset) return;
            // Deleted the level we were editing - fall back to the first remaining
            // level, or reset to a fresh level if nothing is left.
            if (_levels.Count > 0)
            {
                SelectLevel(_levels[0]);
            }
            else
            {
                CreateAndSelectNewLevel();
            }
        }

        private void HandleRenameLevelFile(string assetPath, TMP_Text fileNameLabel)
        {
            if (renamePopup == null || renameInputField == null) return;
            _renameTargetAssetPath = assetPath;
            _renameTargetFileLabel = fileNameLabel;
            // Prefilled with the file name without its extension; the row label is remembered so
            // confirm can update it in place.
            renameInputField.text = Path.GetFileNameWithoutExtension(assetPath);
            renamePopup.SetActive(true);
        }

        private void HandleRenameConfirm()
        {
            string newName = renameInputField.text;
            string oldName = Path.GetFileNameWithoutExtension(_renameTargetAssetPath);
            // The popup closes before validation, so an empty or unchanged name just dismisses it.
            // For a real change the row label gets the new name with an .asset suffix, and the
            // level list and dropdown are reloaded.
            renamePopup.SetActive(false);
            if (string.IsNullOrWhiteSpace(newName) || newName == oldName) return;

            if (_renameTargetFileLabel != null)
            {
                _renameTargetFileLabel.text = newName + ".asset";
            }
            LoadAllLevels();
            RefreshLevelDropdown();
        }

        private void HandleRenameCancel()
        {
            if (renamePopup != null) renamePopup.SetActive(false);
        }

        /// Levels without an explicit grid are promoted to an explicit grid with
        /// per-play number randomization.
        private void MigrateLegacyRandomLevel(LevelData level)
        {
            // Runs on the _current clone inside SelectLevel, before TakeSnapshot. The migrated
            // state is therefore the saved baseline and does not count as an unsaved change, while
            // the source is only changed by a later save.
            if (level.useExplicitGrid) return;
            level.useExplicitGrid = true;
            level.randomizeNumbersEachPlay = true;
        }

        private void SelectLevel(LevelData level)
        {
            // The source reference is stored and cloned first. The clone is then migrated and its
            // cell list resized to rows*columns, the UI is filled from it, and TakeSnapshot runs
            // last so those normalizations count as the baseline, not as edits. Both side-growth
            // flags restart at the start side.
            _currentSourceAsset = level;
            _current = CloneLevel(level);
            _isDirty = false;
            _nextColumnGoesLeft = true;
            _nextRowGoesTop = true;
            MigrateLegacyRandomLevel(_current);
            EnsureExplicitGridMatchesSize();
            RefreshFieldsFromCurrent();
            RefreshBonusTypeToggles();
            BuildNumberPalette();
            BuildBonusPalette();
            RebuildGrid();
            TakeSnapshot();
        }

        /// Captures the editor's current state as a JSON snapshot plus the opponent reference.
        private void TakeSnapshot()
        {
            // Both parts are needed because RestoreSnapshot() puts the data and the opponent back
            // separately.
            _savedSnapshotJson = LevelToJson(_current);
            _savedSnapshotOpponent = _current != null ? _current.opponent : null;
        }

        /// JSON of every serializable data field (cell list, catalogue, scope, ...),
        /// but NOT `opponent` - that's a Unity asset reference and must be captured
        /// separately, see _savedSnapshotOpponent.
        private static string LevelToJson(LevelData level)
        {
            // Null in, null out. Callers compare results as strings, so two levels with equal
            // field values produce equal text.
            if (level == null) return null;
            return JsonUtility.ToJson(level);
        }

        /// Overwrites every serializable data field of `target` (in place) from a
        /// snapshot taken by LevelToJson, keeps Unity's own internal bookkeeping
        /// intact, and explicitly restores the (non-serializable) opponent reference.
        private static void OverwriteFromJson(string json, LevelData target, CpuOpponent opponent)
        {
            if (target == null || string.IsNullOrEmpty(json)) return;
            // FromJsonOverwrite writes into the existing instance, so every reference others hold
            // to target stays valid. The opponent passed in is assigned afterwards.
            JsonUtility.FromJsonOverwrite(json, target);
            target.opponent = opponent;
        }

        /// Deep copy = an in-memory ScriptableObject seeded from a JSON snapshot -
        /// no file, so no asset-database writes until the level is actually saved.
        private static LevelData CloneLevel(LevelData level)
        {
            if (level == null) return null;
            // The object name is copied separately from the JSON data; AssetPathOf and the
            // file-name column read it.
            LevelData clone = ScriptableObject.CreateInstance<LevelData>();
            OverwriteFromJson(LevelToJson(level), clone, level.opponent);
            clone.name = level.name;
            return clone;
        }

        private static bool IsStoreLevel(LevelData level)
        {
            return level != null;
        }

        private static string DisplayFileNameOf(LevelData level)
        {
            // Used for the file-name column in the dialog and for the delete prompt text.
            if (level == null) return string.Empty;
            if (IsStoreLevel(level)) return ExternalLevelStore.FileNameFor(level);
            return Path.GetFileName(AssetPathOf(level));
        }

        private static string AssetPathOf(Object asset)
        {
            // The Unity bool conversion is false for both null and destroyed objects, so either
            // yields an empty string; otherwise the object's name is returned.
            return asset ? asset.name : string.Empty;
        }

        /// Rolls the editor's current level back to whatever state was captured in
        /// _savedSnapshotJson, by overwriting the data fields in place and restoring
        /// the non-serializable opponent ref - no file to re-read.
        private void RestoreSnapshot()
        {
            if (_current == null || string.IsNullOrEmpty(_savedSnapshotJson)) return;
            // Every part of the UI is refreshed afterwards, since the fields, bonus counts,
            // palette range and grid size may all have changed.
            OverwriteFromJson(_savedSnapshotJson, _current, _savedSnapshotOpponent);
            RefreshFieldsFromCurrent();
            RefreshBonusTypeToggles();
            BuildNumberPalette();
            BuildBonusPalette();
            RebuildGrid();
        }

        private void HandleNewLevel()
        {
            // Creation waits for the unsaved-changes prompt to allow it.
            ConfirmDiscardIfDirty(CreateAndSelectNewLevel);
        }

        private void CreateAndSelectNewLevel()
        {
            // The new 5x5 level is written to the store right away, before any editing, so it is
            // listed even if its later edits are discarded. Its cells get random values from the
            // default minValue/maxValue, which FillExplicitGridDefault reads. It is appended to
            // _levels and opened through SelectLevel, which clones it.
            LevelData newLevel = ScriptableObject.CreateInstance<LevelData>();
            newLevel.EnsureGuid();
            newLevel.isInternal = false;
            newLevel.levelName = "New Level";
            newLevel.rows = 5;
            newLevel.columns = 5;
            newLevel.useExplicitGrid = true;
            FillExplicitGridDefault(newLevel);

            ExternalLevelStore.Save(newLevel);
            LoadingIndicator.Pulse();

            _levels.Add(newLevel);
            RefreshLevelDropdown();
            levelDropdown.SetValueWithoutNotify(_levels.Count - 1);
            SelectLevel(newLevel);
        }

        private void FillExplicitGridDefault(LevelData level)
        {
            // Replaces all cells with Number cells drawn uniformly from minValue to maxValue
            // inclusive; the +1 is needed because the int Random.Range excludes its upper bound.
            // Example: min 1, max 9 gives values 1 through 9. A rows*columns product of 0 leaves
            // the list empty.
            level.explicitCells.Clear();
            int count = level.rows * level.columns;
            for (int i = 0; i < count; i++)
            {
                level.explicitCells.Add(new LevelData.CellDef { type = LevelData.CellType.Number, value = UnityEngine.Random.Range(level.minValue, level.maxValue + 1) });
            }
        }

        private void EnsureExplicitGridMatchesSize()
        {
            // Keeps explicitCells.Count equal to rows*columns. An empty list is regenerated
            // randomly, a short one is padded with Number 0 at the end, and a long one is cut at
            // the end. Both work on the flat list, so with a changed column count existing cells
            // shift across rows.
            if (_current == null) return;
            int expectedCount = _current.rows * _current.columns;
            if (_current.explicitCells.Count == expectedCount) return;
            if (_current.explicitCells.Count == 0)
            {
                FillExplicitGridDefault(_current);
                return;
            }
            if (_current.explicitCells.Count < expectedCount)
            {
                while (_current.explicitCells.Count < expectedCount) _current.explicitCells.Add(new LevelData.CellDef { type = LevelData.CellType.Number, value = 0 });
            }
            else
            {
                _current.explicitCells.RemoveRange(expectedCount, _current.explicitCells.Count - expectedCount);
            }
        }

        private void RefreshFieldsFromCurrent()
        {
            // The WithoutNotify setters keep loading from firing the change handlers, which would
            // mark the level dirty. Enum-backed dropdowns are set by cast, so their option order
            // must match the enums. The opponent index comes from _opponents, so LoadOpponents
            // must have run.
            if (_current == null) return;
            levelNameField.SetTextWithoutNotify(_current.levelName);
            rowsField.SetTextWithoutNotify(_current.rows.ToString());
            columnsField.SetTextWithoutNotify(_current.columns.ToString());
            minValueField.SetTextWithoutNotify(_current.minValue.ToString());
            maxValueField.SetTextWithoutNotify(_current.maxValue.ToString());
            difficultyDropdown.SetValueWithoutNotify((int)_current.difficulty);
            randomNumbersToggle.SetIsOnWithoutNotify(_current.randomizeNumbersEachPlay);
            randomBonusesToggle.SetIsOnWithoutNotify(_current.randomizeBonusesEachPlay);
            isInternalToggle.SetIsOnWithoutNotify(_current.isInternal);
            if (isBonusLevelToggle != null) isBonusLevelToggle.SetIsOnWithoutNotify(_current.isBonusLevel);
            RefreshBonusLevelDependentFields();
            RebuildBonusTargetDropdown();
            RefreshBonusTypeTogglesInteractable(_current.randomizeBonusesEachPlay);
            whoStartsDropdown.SetValueWithoutNotify((int)_current.whoStarts);
            axisDropdown.SetValueWithoutNotify((int)_current.axisAssignment);
            startRowField.SetTextWithoutNotify(_current.startRow.ToString());
            startColumnField.SetTextWithoutNotify(_current.startColumn.ToString());
            int opponentIndex = 0;
            if (_current.opponent != null)
            {
                int idx = _opponents.IndexOf(_current.opponent);
                if (idx >= 0) opponentIndex = idx + 1;
            }
            opponentDropdown.SetValueWithoutNotify(opponentIndex);
        }

        private void HandleDimensionsChanged()
        {
            // Unparseable text becomes 0 and then clamps to 2. Example: rows "12" clamps to 8, and
            // columns "1" to 2. Content is kept and placed by alternation, see
            // ResizeGridPreservingContent.
            if (_current == null) return;
            int.TryParse(rowsField.text, out int rows);
            int.TryParse(columnsField.text, out int cols);
            rows = Mathf.Clamp(rows, 2, MaxRows);
            cols = Mathf.Clamp(cols, 2, MaxColumns);
            ResizeGridPreservingContent(rows, cols);
            _isDirty = true;
            BuildNumberPalette();
            RebuildGrid();
        }

        // Shifts the whole explicit grid content in one direction, filling the gap
        // the content leaves behind with Empty cells (NOT a wrap-around - cells
        // pushed past an edge are dropped, not reinserted on the opposite side).
        public enum PanDirection { Up, Down, Left, Right }

        public void HandlePanGrid(PanDirection direction)
        {
            if (_current == null) return;
            int rows = _current.rows;
            int cols = _current.columns;
            // Panning is skipped when the list does not match the grid size, since cells could not
            // be mapped to rows and columns.
            if (_current.explicitCells.Count != rows * cols) return;

            LevelData.CellDef[,] original = new LevelData.CellDef[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                    original[r, c] = _current.explicitCells[r * cols + c];
            }

            // Trace for Right on a 1x3 row [a, b, c]: colShift is +1, so column 0 reads source -1
            // and becomes Empty, column 1 reads a and column 2 reads b; c is dropped. Moved cells
            // are the same CellDef instances.
            int rowShift = direction == PanDirection.Up ? -1 : direction == PanDirection.Down ? +1 : 0;
            int colShift = direction == PanDirection.Left ? -1 : direction == PanDirection.Right ? +1 : 0;

            List<LevelData.CellDef> shifted = new List<LevelData.CellDef>(rows * cols);
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int sourceR = r - rowShift;
                    int sourceC = c - colShift;
                    if (sourceR >= 0 && sourceR < rows && sourceC >= 0 && sourceC < cols)
                    {
                        shifted.Add(original[sourceR, sourceC]);
                    }
                    else
                    {
                        shifted.Add(new LevelData.CellDef { type = LevelData.CellType.Empty, value = 0 });
                    }
                }
            }

            _current.explicitCells = shifted;
            _current.useExplicitGrid = true;
            _isDirty = true;
            RefreshAllCellVisuals();
        }

        // Public API: a single button press on one of the four sides of the grid,
        // grow/shrink by exactly 1 cell that side only (independent of the other 3).
        public enum GridSide { Top, Bottom, Left, Right }

        public void HandleGridSideButton(GridSide side, bool grow, bool fillWithZero = false)
        {
            if (_current == null) return;
            int oldRows = _current.rows;
            int oldCols = _current.columns;
            int newRows = oldRows;
            int newCols = oldCols;
            int rowOffset = 0;
            int colOffset = 0;

            // Growing Top or Left shifts old content by +1 so the new row or column is index 0;
            // shrinking them shifts by -1 and drops the first one. Bottom and Right use offset 0,
            // so changes happen at the far end. Example: a 3x4 grid grown on the Left becomes 3x5
            // with the old cells one column to the right.
            switch (side)
            {
                case GridSide.Top:
                    newRows = Mathf.Clamp(oldRows + (grow ? 1 : -1), 2, MaxRows);
                    rowOffset = grow ? 1 : -1;
                    break;
                case GridSide.Bottom:
                    newRows = Mathf.Clamp(oldRows + (grow ? 1 : -1), 2, MaxRows);
                    rowOffset = 0;
                    break;
                case GridSide.Left:
                    newCols = Mathf.Clamp(oldCols + (grow ? 1 : -1), 2, MaxColumns);
                    colOffset = grow ? 1 : -1;
                    break;
                case GridSide.Right:
                    newCols = Mathf.Clamp(oldCols + (grow ? 1 : -1), 2, MaxColumns);
                    colOffset = 0;
                    break;
            }

            // At the size limits the clamp leaves the size unchanged, and the press does nothing:
            // nothing is marked dirty or rebuilt.
            if (newRows == oldRows && newCols == oldCols) return;

            ResizeGridWithExplicitOffset(newRows, newCols, rowOffset, colOffset, fillWithZero);
            // Written without notify so HandleDimensionsChanged does not run a second,
            // alternation-based resize.
            rowsField.SetTextWithoutNotify(_current.rows.ToString());
            columnsField.SetTextWithoutNotify(_current.columns.ToString());
            _isDirty = true;
            BuildNumberPalette();
            RebuildGrid();
            RefreshGridSideLabels();
        }

        private void ResizeGridWithExplicitOffset(int newRows, int newColumns, int rowOffset, int colOffset, bool fillWithZero = false)
        {
            int oldRows = _current.rows;
            int oldCols = _current.columns;
            // A list that does not match the old size cannot be mapped, so it is regenerated with
            // random numbers at the new size.
            if (_current.explicitCells.Count != oldRows * oldCols)
            {
                _current.rows = newRows;
                _current.columns = newColumns;
                FillExplicitGridDefault(_current);
                return;
            }

            LevelData.CellDef[,] original = new LevelData.CellDef[oldRows, oldCols];
            for (int r = 0; r < oldRows; r++)
            {
                for (int c = 0; c < oldCols; c++)
                    original[r, c] = _current.explicitCells[r * oldCols + c];
            }

            // New cell (r, c) copies old cell (r - rowOffset, c - colOffset) when that lies inside
            // the old grid; otherwise a new cell is created. Example: 3x2 [a b / c d / e f] shrunk
            // from the Top has rowOffset -1, so new row 0 reads old row 1 [c d], new row 1 reads
            // [e f], and a and b are dropped.
            List<LevelData.CellDef> resized = new List<LevelData.CellDef>(newRows * newColumns);
            for (int r = 0; r < newRows; r++)
            {
                for (int c = 0; c < newColumns; c++)
                {
                    int sourceR = r - rowOffset;
                    int sourceC = c - colOffset;
                    if (sourceR >= 0 && sourceR < oldRows && sourceC >= 0 && sourceC < oldCols)
                    {
                        resized.Add(original[sourceR, sourceC]);
                    }
                    else if (fillWithZero)
                    {
                        // Explicit "+ with value" action on the edge being grown - insert
                        // a filled (zero) cell instead of an empty one.
                        resized.Add(new LevelData.CellDef { type = LevelData.CellType.Number, value = 0 });
                    }
                    else
                    {
                        resized.Add(new LevelData.CellDef { type = LevelData.CellType.Empty, value = 0 });
                    }
                }
            }

            _current.rows = newRows;
            _current.columns = newColumns;
            _current.explicitCells = resized;
        }

        private void RefreshGridSideLabels()
        {
            if (_current == null) return;
            // Top and bottom labels show the column count; left and right labels show the row
            // count.
            if (topCountLabel != null) topCountLabel.text = _current.columns.ToString();
            if (bottomCountLabel != null) bottomCountLabel.text = _current.columns.ToString();
            if (leftCountLabel != null) leftCountLabel.text = _current.rows.ToString();
            if (rightCountLabel != null) rightCountLabel.text = _current.rows.ToString();
        }

        private void ResizeGridPreservingContent(int newRows, int newColumns)
        {
            // Used for sizes typed into the fields. Unlike the side buttons, it picks the side for
            // each added or removed row or column by alternation, so repeated single steps grow or
            // shrink the grid evenly around its content.
            int oldRows = _current.rows;
            int oldCols = _current.columns;
            if (_current.explicitCells.Count != oldRows * oldCols)
            {
                _current.rows = newRows;
                _current.columns = newColumns;
                FillExplicitGridDefault(_current);
                return;
            }

            LevelData.CellDef[,] original = new LevelData.CellDef[oldRows, oldCols];
            for (int r = 0; r < oldRows; r++)
            {
                for (int c = 0; c < oldCols; c++)
                    original[r, c] = _current.explicitCells[r * oldCols + c];
            }

            // Columns and rows keep separate alternation flags. Both flags persist between calls
            // until SelectLevel resets them.
            int colOffset = ComputeGrowthOffset(oldCols, newColumns, ref _nextColumnGoesLeft);
            int rowOffset = ComputeGrowthOffset(oldRows, newRows, ref _nextRowGoesTop);

            List<LevelData.CellDef> resized = new List<LevelData.CellDef>(newRows * newColumns);
            for (int r = 0; r < newRows; r++)
            {
                for (int c = 0; c < newColumns; c++)
                {
                    int sourceR = r - rowOffset;
                    int sourceC = c - colOffset;
                    if (sourceR >= 0 && sourceR < oldRows && sourceC >= 0 && sourceC < oldCols)
                    {
                        resized.Add(original[sourceR, sourceC]);
                    }
                    else
                    {
                        resized.Add(new LevelData.CellDef { type = LevelData.CellType.Empty, value = 0 });
                    }
                }
            }

            _current.rows = newRows;
            _current.columns = newColumns;
            _current.explicitCells = resized;
        }

        private int ComputeGrowthOffset(int oldSize, int newSize, ref bool nextGoesToStartSide)
        {
            // Each unit of change goes to the start side while the flag is true, adding direction
            // to the offset, and the flag flips per unit. Trace with the flag true: growing 4 to 7
            // gives +1, nothing, +1, so the offset is 2 and the flag ends false. Shrinking 7 to 6
            // with the flag false removes from the end (offset 0) and sets the flag true.
            int delta = newSize - oldSize;
            if (delta == 0) return 0;
            int offset = 0;
            int steps = Mathf.Abs(delta);
            int direction = delta > 0 ? +1 : -1;
            for (int step = 0; step < steps; step++)
            {
                if (nextGoesToStartSide) offset += direction;
                nextGoesToStartSide = !nextGoesToStartSide;
            }
            return offset;
        }

        private void HandleValueRangeChanged()
        {
            if (_current == null) return;
            // Min and max are stored as typed, with unparseable text becoming 0, and are not put
            // in order. Existing cells keep their values; only the palette range is rebuilt.
            int.TryParse(minValueField.text, out int min);
            _current.minValue = min;
            int.TryParse(maxValueField.text, out int max);
            _current.maxValue = max;
            _isDirty = true;
            BuildNumberPalette();
        }

        private void HandleTabToggle()
        {
            // Both panels follow the control panel's state. With no control panel assigned, show
            // is false, so the right panel is always hidden.
            bool show = controlPanel != null && !controlPanel.activeSelf;
            if (controlPanel != null) controlPanel.SetActive(show);
            if (rightPanel != null) rightPanel.SetActive(show);
        }

        private void HandleZoomToggle()
        {
            // Only the cell size changes: RebuildGrid recreates the cells at 48 or 100 units.
            _zoomedOut = !_zoomedOut;
            RebuildGrid();
        }

        private void HandleTest()
        {
            if (_current == null) return;
            // Pending field values are pulled into the clone, and the clone, not the source asset,
            // goes to StoryModeManager before the game screen opens. Nothing is saved; on return
            // Init keeps this clone while its source is still listed.
            ApplyFieldsToCurrent();
            Singleton<StoryModeManager>.Instance.StartTestLevel(_current);
            Singleton<ScreenManager>.Instance.SwitchScreen(Type.GAME, ScreenManager.TransitionType.FADE);
        }

        private void RebuildGrid()
        {
            // Every cell is destroyed and re-created from the Resources prefab, so per-cell data
            // lives only in explicitCells. DestroyImmediate makes the old children disappear
            // before the new ones are added in the same frame.
            foreach (GameObject cell in _spawnedCells)
            {
                if (cell != null) DestroyImmediate(cell);
            }
            _spawnedCells.Clear();
            // Also clear leftover children, keeping the +/- buttons and count labels.
            if (gridContainer != null)
            {
                for (int i = gridContainer.childCount - 1; i >= 0; i--)
                {
                    Transform child = gridContainer.GetChild(i);
                    // A child is kept when its name ends with "Button" or "Label"; that is how the
                    // side buttons and count labels parented to gridContainer survive. Every other
                    // child is destroyed.
                    if (!child.name.EndsWith("Button") && !child.name.EndsWith("Label"))
                    {
                        DestroyImmediate(child.gameObject);
                    }
                }
            }
            _hoveredCellIndex = -1;

            if (_current == null || gridContainer == null) return;
            GameObject template = Resources.Load<GameObject>("Prefabs/NumberMatrixCellEditor");
            // Without the prefab, the grid stays empty and the side buttons keep their previous
            // positions.
            if (template == null)
            {
                return;
            }

            float cellSize = _zoomedOut ? ZoomedCellSize : FullCellSize;
            // Trace at zoom: cellSize 48 gives scale 0.48, so cells are 48x48 and spacing is 4.8.
            // Five columns then give a width of 5*48 + 4*4.8 = 259.2.
            Vector2 cellSizeVector = new Vector2(FullCellSize, FullCellSize) * (cellSize / FullCellSize);
            Vector2 spacingVector = new Vector2(10f, 10f) * (cellSize / FullCellSize);

            int rows = _current.rows;
            int columns = _current.columns;
            float totalWidth = columns * cellSizeVector.x + (columns - 1) * spacingVector.x;
            float totalHeight = rows * cellSizeVector.y + (rows - 1) * spacingVector.y;
            gridContainer.sizeDelta = new Vector2(totalWidth, totalHeight);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    int index = r * columns + c;
                    GameObject cellObj = Instantiate(template, gridContainer);
                    cellObj.SetActive(true);
                    RectTransform rt = cellObj.GetComponent<RectTransform>();
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = cellSizeVector;
                    // Positions are measured from the container centre. Trace at full zoom with 3
                    // columns: totalWidth is 320, column 0 sits at x = -160 + 50 = -110 and column
                    // 1 at 0. Rows go downward from the top in the same way.
                    rt.anchoredPosition = new Vector2(
                        -totalWidth * 0.5f + cellSizeVector.x * 0.5f + c * (cellSizeVector.x + spacingVector.x),
                        totalHeight * 0.5f - cellSizeVector.y * 0.5f - r * (cellSizeVector.y + spacingVector.y));

                    LevelEditorCellClick click = cellObj.GetComponent<LevelEditorCellClick>();
                    if (click == null) click = cellObj.AddComponent<LevelEditorCellClick>();
                    // The flat index r*columns + c ties each clicked object to explicitCells.
                    click.Init(this, index);

                    // The cells are positioned manually here, so WaveText is disabled
                    // and the number is shown as plain TMP text.
                    WaveText cellWave = cellObj.GetComponentInChildren<WaveText>(true);
                    if (cellWave != null) cellWave.enabled = false;

                    _spawnedCells.Add(cellObj);
                }
            }
            RefreshAllCellVisuals();

            PositionGridSideButtons(totalWidth, totalHeight);
            RefreshGridSideLabels();
        }

        private void PositionGridSideButtons(float width, float height)
        {
            // All offsets are scaled by the same factor as the cells, so the controls keep their
            // spacing relative to the grid. Before scaling, + sits at 15, - at -15, the filled +
            // at 50 and the pan arrow at 90 along each side. Count labels sit 30 (top/bottom) or
            // 40 (left/right) units beyond the buttons.
            float cellSize = _zoomedOut ? ZoomedCellSize : FullCellSize;
            const float gap = 40f;
            float scaledGap = gap * (cellSize / FullCellSize);
            Vector3 markerScale = Vector3.one * (cellSize / FullCellSize);

            // Top side: [+][-] on top of grid
            SetSidePos(topPlusButton, new Vector2(15f * (cellSize / FullCellSize), height * 0.5f + scaledGap), markerScale);
            SetSidePos(topMinusButton, new Vector2(-15f * (cellSize / FullCellSize), height * 0.5f + scaledGap), markerScale);
            SetSidePos(topCountLabel != null ? topCountLabel.rectTransform : null, new Vector2(0f, height * 0.5f + scaledGap + 30f * (cellSize / FullCellSize)), markerScale);

            // Bottom side: [+][-] below grid
            SetSidePos(bottomPlusButton, new Vector2(15f * (cellSize / FullCellSize), -height * 0.5f - scaledGap), markerScale);
            SetSidePos(bottomMinusButton, new Vector2(-15f * (cellSize / FullCellSize), -height * 0.5f - scaledGap), markerScale);
            SetSidePos(bottomCountLabel != null ? bottomCountLabel.rectTransform : null, new Vector2(0f, -height * 0.5f - scaledGap - 30f * (cellSize / FullCellSize)), markerScale);

            // Left side: [+][-] to the left
            SetSidePos(leftPlusButton, new Vector2(-width * 0.5f - scaledGap, 15f * (cellSize / FullCellSize)), markerScale);
            SetSidePos(leftMinusButton, new Vector2(-width * 0.5f - scaledGap, -15f * (cellSize / FullCellSize)), markerScale);
            SetSidePos(leftCountLabel != null ? leftCountLabel.rectTransform : null, new Vector2(-width * 0.5f - scaledGap - 40f * (cellSize / FullCellSize), 0f), markerScale);

            // Right side: [+][-] to the right
            SetSidePos(rightPlusButton, new Vector2(width * 0.5f + scaledGap, 15f * (cellSize / FullCellSize)), markerScale);
            SetSidePos(rightMinusButton, new Vector2(width * 0.5f + scaledGap, -15f * (cellSize / FullCellSize)), markerScale);
            SetSidePos(rightCountLabel != null ? rightCountLabel.rectTransform : null, new Vector2(width * 0.5f + scaledGap + 40f * (cellSize / FullCellSize), 0f), markerScale);

            // Filled (gold) "+ with value" buttons
            SetSidePos(topPlusFilledButton, new Vector2(50f * (cellSize / FullCellSize), height * 0.5f + scaledGap), markerScale);
            SetSidePos(bottomPlusFilledButton, new Vector2(50f * (cellSize / FullCellSize), -height * 0.5f - scaledGap), markerScale);
            SetSidePos(leftPlusFilledButton, new Vector2(-width * 0.5f - scaledGap, 50f * (cellSize / FullCellSize)), markerScale);
            SetSidePos(rightPlusFilledButton, new Vector2(width * 0.5f + scaledGap, 50f * (cellSize / FullCellSize)), markerScale);

            // Pan arrows
            SetSidePos(panUpButton, new Vector2(-90f * (cellSize / FullCellSize), height * 0.5f + scaledGap), markerScale);
            SetSidePos(panDownButton, new Vector2(-90f * (cellSize / FullCellSize), -height * 0.5f - scaledGap), markerScale);
            SetSidePos(panLeftButton, new Vector2(-width * 0.5f - scaledGap, 90f * (cellSize / FullCellSize)), markerScale);
            SetSidePos(panRightButton, new Vector2(width * 0.5f + scaledGap, -90f * (cellSize / FullCellSize)), markerScale);
        }

        private void SetSidePos(Button btn, Vector2 pos, Vector3? scale = null)
        {
            // Only controls parented directly to gridContainer are moved; others stay where their
            // own layout puts them.
            if (btn == null) return;
            RectTransform btnRt = btn.GetComponent<RectTransform>();
            if (btnRt.parent != gridContainer) return; // skip buttons placed outside the grid container
            btnRt.anchoredPosition = pos;
            if (scale != null) btnRt.localScale = scale.Value;
        }

        private void SetSidePos(RectTransform rt, Vector2 pos, Vector3? scale = null)
        {
            if (rt == null || rt.parent != gridContainer) return;
            rt.anchoredPosition = pos;
            if (scale != null) rt.localScale = scale.Value;
        }

        private void RefreshAllCellVisuals()
        {
            for (int i = 0; i < _spawnedCells.Count; i++)
            {
                RefreshCellVisual(i);
            }
            // Runs once after all cells, so each cell's highlight reflects the current brush.
            RefreshPaletteMatchHighlights();
        }

        private string SnapshotCurrentCells()
        {
            // Compact undo text, one "type,value,bonusTypeIndex,guid;" piece per cell with the
            // type as its int value. A Number 5 cell with bonus index 0 and no guid gives
            // "<type>,5,0,;". Rows, columns and other level fields are not captured.
            if (_current == null) return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (LevelData.CellDef cell in _current.explicitCells)
            {
                sb.Append((int)cell.type).Append(',').Append(cell.value).Append(',').Append(cell.bonusTypeIndex).Append(',').Append(cell.bonusLevelGuid ?? "").Append(';');
            }
            return sb.ToString();
        }

        private void PushUndoSnapshot()
        {
            // Called before a cell change so that Undo returns to the state before the edit.
            string snap = SnapshotCurrentCells();
            if (snap == null) return;
            _undoStack.Add(snap);
            if (_undoStack.Count > MaxUndoSteps) _undoStack.RemoveAt(0);
            _redoStack.Clear();
        }

        private void RestoreSnapshot(string snap)
        {
            if (_current == null || string.IsNullOrEmpty(snap)) return;
            // Mutates the existing CellDef objects by index. The trailing ';' leaves an empty last
            // piece, which is skipped. If the grid grew since the snapshot, cells past it keep
            // their contents; if it shrank, extra pieces are ignored.
            string[] cells = snap.Split(';');
            int restoreLimit = Mathf.Min(cells.Length, _current.explicitCells.Count);
            for (int i = 0; i < restoreLimit; i++)
            {
                if (string.IsNullOrEmpty(cells[i])) continue;
                string[] parts = cells[i].Split(',');
                if (parts.Length < 3) continue;
                LevelData.CellDef cell = _current.explicitCells[i];
                cell.type = (LevelData.CellType)int.Parse(parts[0]);
                cell.value = int.Parse(parts[1]);
                cell.bonusTypeIndex = int.Parse(parts[2]);
                cell.bonusLevelGuid = parts.Length > 3 ? parts[3] : "";
            }
            // Dirtiness is recomputed against the saved JSON, so undoing back to the saved cells
            // clears it.
            _isDirty = _current == null || string.IsNullOrEmpty(_savedSnapshotJson) || LevelToJson(_current) != _savedSnapshotJson;
            RefreshAllCellVisuals();
        }

        private void Undo()
        {
            if (_undoStack.Count == 0) return;
            // The current cells go onto the redo list before restoring, so Redo can return to
            // them; Redo mirrors this onto the undo list.
            string currentSnap = SnapshotCurrentCells();
            if (currentSnap != null) _redoStack.Add(currentSnap);
            string snap = _undoStack[_undoStack.Count - 1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            RestoreSnapshot(snap);
        }

        private void Redo()
        {
            if (_redoStack.Count == 0) return;
            string currentSnap = SnapshotCurrentCells();
            if (currentSnap != null) _undoStack.Add(currentSnap);
            string snap = _redoStack[_redoStack.Count - 1];
            _redoStack.RemoveAt(_redoStack.Count - 1);
            RestoreSnapshot(snap);
        }

        private void RefreshCellVisual(int index)
        {
            // The display depends on the cell type and on the level's per-play number flag. A
            // plain number returns early after NumberMatrixCell.Initialize draws its value. Every
            // other case disables the number images, clears the bonus icon and may show a short
            // text label.
            if (_current == null || index >= _spawnedCells.Count || index >= _current.explicitCells.Count) return;
            LevelData.CellDef cell = _current.explicitCells[index];
            GameObject cellObj = _spawnedCells[index];
            // The number text hidden by an earlier Empty or bonus icon shows again; those branches below hide it anew.
            cellObj.transform.Find("NumberText")?.gameObject.SetActive(true);

            NumberMatrixCell cellComp = cellObj.GetComponent<NumberMatrixCell>();
            Transform bgT = cellObj.transform.Find("BackgroundImage");
            Image bg = bgT != null ? bgT.GetComponent<Image>() : null;

            // Number cells of a per-play randomized level and Random* cells show a
            // badge with its own color instead of a number.
            bool isRandomBrush = cell.type == LevelData.CellType.Number && _current.randomizeNumbersEachPlay ||
                                 LevelData.IsRandomCell(cell.type);

            // Only a plain (not randomized) number shows the number display.
            if (cell.type == LevelData.CellType.Number && !isRandomBrush)
            {
                if (bg != null) bg.color = Color.white;
                if (cellComp != null)
                {
                    cellComp.Initialize(cell.value);
                    cellComp.SetBonusIcon(null);           // stryc pripadne slunicko/bonus
                }
                return;
            }

            Image numberImage = cellObj.transform.Find("NumberImage")?.GetComponent<Image>();
            Image numberImageTens = cellObj.transform.Find("NumberImageTens")?.GetComponent<Image>();
            TextMeshProUGUI numberText = cellObj.transform.Find("NumberText")?.GetComponent<TextMeshProUGUI>();
            if (numberImage != null) numberImage.enabled = false;
            if (numberImageTens != null) numberImageTens.enabled = false;

            string label = null;
            if (cellComp != null)
            {
                cellComp.SetBonusIcon(null);               // stryc pripadne slunicko/bonus
            }
            if (isRandomBrush)
            {
                label = RandomBadgeText(cell.type, out Color backgroundColor);
                if (bg != null) bg.color = backgroundColor;
            }
            else
            {
                switch (cell.type)
                {
                    case LevelData.CellType.Empty:
                        if (bg != null) bg.color = new Color(0.15f, 0.15f, 0.15f, 0.4f);
                        if (cellComp != null) cellComp.HideNumberDisplay();
                        break;
                    case LevelData.CellType.Bonus:
                        // Bonus cells with an icon show it like in-game; the rest fall
                        // back to a green background with the bonus name.
                        Sprite editorBonusIcon = GetEditorBonusIconFor(cell.bonusTypeIndex);
                        if (editorBonusIcon != null)
                        {
                            if (bg != null) bg.color = Color.white;
                        }
                        else
                        {
                            if (bg != null) bg.color = new Color(0.2f, 0.8f, 0.3f, 0.9f);
                            // The index is clamped into the names table, so a bonus type out of
                            // range shows the name at the nearest end of the table.
                            label = LevelData.BonusTypeNames[Mathf.Clamp(cell.bonusTypeIndex, 0, LevelData.BonusTypeNames.Length - 1)];
                        }
                        // Called even when the icon is null, so the cell always receives the type
                        // index and the tooltip prefab.
                        if (cellComp != null) cellComp.SetBonusIcon(editorBonusIcon, cell.bonusTypeIndex, sharedHoverTooltipPrefab);
                        break;
                    case LevelData.CellType.Malus:
                        if (bg != null) bg.color = new Color(0.8f, 0.2f, 0.2f, 0.9f);
                        label = "MALUS";
                        break;
                }
            }

            if (numberText != null)
            {
                // The text is hidden when there is no label, as for an Empty cell or a bonus with
                // an icon. Badges use size 28, and the bonus and malus names use 12.
                numberText.enabled = !string.IsNullOrEmpty(label);
                if (!string.IsNullOrEmpty(label))
                {
                    numberText.text = label;
                    numberText.fontSize = isRandomBrush ? 28 : 12;
                    numberText.color = Color.white;
                }
            }
        }

        static readonly Color RandomNumberColor = new Color(0.4f, 0.4f, 0.45f, 0.9f);
        static readonly Color RandomBonusColor = new Color(0.25f, 0.6f, 0.35f, 0.9f);
        static readonly Color RandomAnyColor = new Color(0.55f, 0.35f, 0.7f, 0.9f);

        static string RandomBadgeText(LevelData.CellType type, out Color color)
        {
            // RandomNumber and any type not listed get the default grey "R+" badge. The out colour
            // serves both cell backgrounds and palette tiles.
            switch (type)
            {
                case LevelData.CellType.RandomBonus:
                    color = RandomBonusColor;
                    return "RB";
                case LevelData.CellType.RandomAny:
                    color = RandomAnyColor;
                    return "R";
                default:
                    color = RandomNumberColor;
                    return "R+";
            }
        }

        /// <summary>
        /// ClearHoveredCell clears only when the leaving cell is still the hovered one, so entering
        /// a new cell before the old one's exit arrives is not undone.
        /// </summary>
        public void SetHoveredCell(int index) { _hoveredCellIndex = index; }

        public void ClearHoveredCell(int index)
        {
            if (_hoveredCellIndex == index) _hoveredCellIndex = -1;
        }

        private void AdjustHoveredCellValue(int delta)
        {
            // Only plain Number cells of a level that is not randomized per play change. The
            // result is clamped to [minValue, maxValue], so 9 with max 9 and +1 stays 9.
            if (_current == null || _hoveredCellIndex >= _current.explicitCells.Count) return;
            LevelData.CellDef cell = _current.explicitCells[_hoveredCellIndex];
            if (cell.type != LevelData.CellType.Number) return;
            if (_current.randomizeNumbersEachPlay) return;
            cell.value = Mathf.Clamp(cell.value + delta, _current.minValue, _current.maxValue);
            _isDirty = true;
            RefreshCellVisual(_hoveredCellIndex);
        }

        public void HandleFillAll()
        {
            // Applies the random, bonus or number brush to every non-Empty cell, leaving Empty
            // cells as gaps, then rebuilds the whole grid.
            if (_current == null) return;
            for (int i = 0; i < _current.explicitCells.Count; i++)
            {
                LevelData.CellDef cell = _current.explicitCells[i];
                if (cell.type == LevelData.CellType.Empty) continue;
                if (_selectedRandom != null)
                {
                    cell.type = _selectedRandom.Value;
                    cell.bonusLevelGuid = "";                   // nahodny typ - zadny konkretni cil
                }
                else if (_selectedIsBonus)
                {
                    cell.type = LevelData.CellType.Bonus;
                    cell.bonusTypeIndex = _selectedValue;
                    cell.bonusLevelGuid = BonusGuidForPaintedCell();
                }
                else
                {
                    cell.type = LevelData.CellType.Number;
                    cell.value = _selectedNegative ? -_selectedValue : _selectedValue;
                }
            }
            _current.useExplicitGrid = true;
            _isDirty = true;
            RebuildGrid();
        }

        public void HandleCellLeftClick(int index)
        {
            // An Empty brush hands off to HandleCellClearClick. On a per-play randomized level a
            // number brush leaves filled cells alone, since their values are rolled at play time;
            // random and bonus brushes still paint them. Bonus paint sets the type index and
            // teleport guid but keeps the cell's old value.
            if (_current == null || index >= _current.explicitCells.Count) return;
            if (_selectedIsEmpty)
            {
                HandleCellClearClick(index);
                return;
            }
            // Number brushes don't repaint filled cells of a per-play randomized level.
            PushUndoSnapshot();

            LevelData.CellDef cell = _current.explicitCells[index];
            if (_selectedRandom == null && !_selectedIsBonus && _current.randomizeNumbersEachPlay && cell.type != LevelData.CellType.Empty)
            {
                return;
            }
            if (_selectedRandom != null)
            {
                cell.type = _selectedRandom.Value;
                cell.bonusLevelGuid = "";                   // nahodny typ - zadny konkretni cil
            }
            else if (_selectedIsBonus)
            {
                cell.type = LevelData.CellType.Bonus;
                cell.bonusTypeIndex = _selectedValue;
                cell.bonusLevelGuid = BonusGuidForPaintedCell();
            }
            else
            {
                cell.type = LevelData.CellType.Number;
                cell.value = _selectedNegative ? -_selectedValue : _selectedValue;
            }
            _current.useExplicitGrid = true;
            _isDirty = true;
            if (UiSfx.Instance != null) UiSfx.Instance.PlayClip(cellChangeSound);
            RefreshCellVisual(index);
            RefreshPaletteMatchHighlights();
        }

        public void HandleCellRightClick(int index)
        {
            // Right click paints the negative of the selected number magnitude. Bonus and random
            // brushes ignore it.
            if (_current == null || index >= _current.explicitCells.Count) return;
            if (_selectedIsBonus) return;
            if (_selectedRandom != null) return;                 // random brushes have no negative variant
            PushUndoSnapshot();
            LevelData.CellDef cell = _current.explicitCells[index];
            if (_current.randomizeNumbersEachPlay && cell.type != LevelData.CellType.Empty) return;
            cell.type = LevelData.CellType.Number;
            // Both a selected 3 and a selected -3 paint -3.
            cell.value = -Mathf.Abs(_selectedValue); // Force negative number

            _current.useExplicitGrid = true;
            _isDirty = true;
            if (UiSfx.Instance != null) UiSfx.Instance.PlayClip(cellChangeSound);
            RefreshCellVisual(index);
            RefreshPaletteMatchHighlights();
        }

        public void HandleCellClearClick(int index)
        {
            // Also used by the Space key on the hovered cell; the index < 0 check covers the -1
            // meaning no hover. Only type and value are reset, so the bonus index and guid stay on
            // the cell.
            if (_current == null || index < 0 || index >= _current.explicitCells.Count) return;
            PushUndoSnapshot();
            _current.useExplicitGrid = true;
            LevelData.CellDef cell = _current.explicitCells[index];
            cell.type = LevelData.CellType.Empty;
            cell.value = 0;
            _isDirty = true;
            if (UiSfx.Instance != null) UiSfx.Instance.PlayClip(cellChangeSound);
            RefreshCellVisual(index);
            RefreshPaletteMatchHighlights();
        }

        private void BuildBonusTypeToggles()
        {
            // Builds one strip per bonus name with a count field, and each listener captures its
            // own index. Old strips are found through their fields' parents, so the count field
            // must be a direct child of its strip.
            if (bonusTypeListContainer == null || bonusTypeTogglePrefab == null) return;

            foreach (TMP_InputField field in _bonusTypeCountFields)
            {
                if (field != null) DestroyImmediate(field.transform.parent.gameObject);
            }
            _bonusTypeCountFields.Clear();

            for (int i = 0; i < LevelData.BonusTypeNames.Length; i++)
            {
                int captured = i;
                GameObject stripObj = Instantiate(bonusTypeTogglePrefab, bonusTypeListContainer);
                stripObj.SetActive(true);

                TMP_InputField countField = stripObj.GetComponentInChildren<TMP_InputField>();
                TextMeshProUGUI label = stripObj.transform.Find("Text")?.GetComponent<TextMeshProUGUI>();
                if (label != null) label.text = LevelData.BonusTypeNames[i];

                // The prefab must contain a TMP_InputField; the lookup result is used without a
                // check.
                countField.onEndEdit.AddListener((string text) => HandleBonusTypeCountChanged(captured, text));
                _bonusTypeCountFields.Add(countField);
            }

            // Fit the rows into the parent panel - see FitBonusTypeRowsIntoContainer.
            FitBonusTypeRowsIntoContainer();
        }

        /// Shrinks each row's preferredHeight so all rows share the vertical space the
        /// parent panel currently has (minus spacing/padding); rows that already fit
        /// keep their height.
        private void FitBonusTypeRowsIntoContainer()
        {
            // Trace: a 400-unit-high container with padding 20, spacing 5 and 10 rows gives
            // available = 400 - 20 - 45 = 335, so each row is capped at 33.5 and rows that prefer
            // 30 stay at 30. A non-positive available height, such as before the container has
            // been laid out, leaves every row untouched.
            RectTransform container = bonusTypeListContainer;
            if (container == null || _bonusTypeCountFields.Count == 0) return;

            VerticalLayoutGroup group = container.GetComponent<VerticalLayoutGroup>();
            float spacing = group != null ? group.spacing : 0f;
            float padding = group != null ? group.padding.top + group.padding.bottom : 0f;
            int rowCount = _bonusTypeCountFields.Count;
            float available = container.rect.height - padding - spacing * (rowCount - 1);
            if (available <= 0f) return;

            foreach (TMP_InputField field in _bonusTypeCountFields)
            {
                if (field == null) continue;
                RectTransform row = field.transform.parent as RectTransform;
                if (row == null) continue;

                LayoutElement layoutElement = row.GetComponent<LayoutElement>();
                float currentPreferred = layoutElement != null && layoutElement.preferredHeight > 0f
                    ? layoutElement.preferredHeight
                    : row.rect.height;
                float newHeight = Mathf.Min(currentPreferred, available / rowCount);

                if (layoutElement != null) layoutElement.preferredHeight = newHeight;
                row.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newHeight);
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(container);
        }

        private void RefreshBonusTypeToggles()
        {
            if (_current == null) return;
            // EnsureBonusTypeCountsSize is called before the counts list is indexed once per
            // field.
            _current.EnsureBonusTypeCountsSize();
            for (int i = 0; i < _bonusTypeCountFields.Count; i++)
            {
                _bonusTypeCountFields[i].SetTextWithoutNotify(_current.bonusTypeCounts[i].ToString());
            }
        }

        private void HandleBonusTypeCountChanged(int index, string text)
        {
            if (_current == null || index >= _current.bonusTypeCounts.Count) return;
            int.TryParse(text, out int count);
            // Clamped to 0..99 and written back to the field, so "150" displays as 99 and "abc" as
            // 0.
            count = Mathf.Clamp(count, 0, 99);
            _current.bonusTypeCounts[index] = count;
            _bonusTypeCountFields[index].SetTextWithoutNotify(count.ToString());
            _isDirty = true;
        }

        private void RefreshBonusTypeTogglesInteractable(bool randomBonusesOn)
        {
            // Greys out the field, label and icon when random bonuses are off; icon alpha is 0.8
            // when on and 0.25 when off.
            Color textColor = randomBonusesOn ? BonusToggleActiveColor : BonusToggleDisabledColor;
            foreach (TMP_InputField field in _bonusTypeCountFields)
            {
                field.interactable = randomBonusesOn;
                Transform stripT = field.transform.parent;
                TextMeshProUGUI label = stripT.Find("Text")?.GetComponent<TextMeshProUGUI>();
                if (label != null) label.color = textColor;
                Image icon = stripT.Find("Icon")?.GetComponent<Image>();
                if (icon != null)
                {
                    Color c = icon.color;
                    c.a = randomBonusesOn ? 0.8f : 0.25f;
                    icon.color = c;
                }
                Image bg = field.GetComponent<Image>();
                if (bg != null) bg.color = randomBonusesOn
                    ? new Color(0.1f, 0.16f, 0.28f, 0.9f)
                    : new Color(0.1f, 0.1f, 0.12f, 0.7f);
            }
        }

        private static readonly Color BonusToggleActiveColor = new Color(0.35f, 0.7f, 1f, 1f);
        private static readonly Color BonusToggleDisabledColor = new Color(0.22f, 0.24f, 0.28f, 1f);

        private void BuildNumberPalette()
        {
            // Rebuilds the palette as Empty, RandomAny, RandomNumber, then 0..N and -1..-N, where
            // N is the larger magnitude of min and max, or 12 with no level. Example: min -3, max
            // 7 gives 0..7 then -1..-7. The cursor then moves to the tile matching the brush;
            // bonus brushes are left to BuildBonusPalette.
            if (numberPaletteContainer == null || numberPaletteItemPrefab == null) return;
            if (!_paletteEverBuilt) LoadLastSelectionPrefs();
            for (int i = numberPaletteContainer.childCount - 1; i >= 0; i--)
            {
                // DestroyImmediate so that childCount and GetChild(0) below see only the new
                // tiles.
                DestroyImmediate(numberPaletteContainer.GetChild(i).gameObject);
            }

            // Empty/smazat (clear) tile lives inline with the other palette cells.
            GameObject emptyItem = Instantiate(numberPaletteItemPrefab, numberPaletteContainer);
            emptyItem.SetActive(true);
            TextMeshProUGUI emptyText = emptyItem.GetComponentInChildren<TextMeshProUGUI>();
            if (emptyText != null) emptyText.text = "—";
            LevelEditorPaletteClick emptyClick = emptyItem.GetComponent<LevelEditorPaletteClick>();
            // The prefab's palette click component is removed from this tile, so only the Button
            // listener handles it.
            if (emptyClick != null) DestroyImmediate(emptyClick);
            Button emptyButton = emptyItem.GetComponent<Button>();
            if (emptyButton == null) emptyButton = emptyItem.AddComponent<Button>();
            RectTransform emptyRt = emptyItem.GetComponent<RectTransform>();
            emptyButton.onClick.RemoveAllListeners();
            emptyButton.onClick.AddListener(() => HandlePaletteSelectEmpty(emptyRt));

            // Randomize tiles (R any, R+ number) - immediately before the numbers.
            CreateRandomPaletteItem(numberPaletteItemPrefab, numberPaletteContainer, LevelData.CellType.RandomAny);
            CreateRandomPaletteItem(numberPaletteItemPrefab, numberPaletteContainer, LevelData.CellType.RandomNumber);

            int upRange = _current != null ? Mathf.Max(Mathf.Abs(_current.minValue), Mathf.Abs(_current.maxValue)) : 12;
            for (int i = 0; i <= upRange; i++)
            {
                GameObject item = Instantiate(numberPaletteItemPrefab, numberPaletteContainer);
                item.SetActive(true);
                TextMeshProUGUI txt = item.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null) txt.text = i.ToString();
                LevelEditorPaletteClick click = item.GetComponent<LevelEditorPaletteClick>();
                if (click == null) click = item.AddComponent<LevelEditorPaletteClick>();
                click.Init(this, false, i);
                // A positive tile matches any number brush with that magnitude; the negative loop
                // runs later and overrides it for negative brushes. A negative 0 has no tile of
                // its own and stays on 0.
                if (i == _selectedValue && !_selectedIsBonus && !_selectedIsEmpty) _pendingSelectionCursorTarget = item.GetComponent<RectTransform>();
            }
            for (int i = 1; i <= upRange; i++)
            {
                GameObject item = Instantiate(numberPaletteItemPrefab, numberPaletteContainer);
                item.SetActive(true);
                TextMeshProUGUI txt = item.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null) txt.text = "-" + i.ToString();
                LevelEditorPaletteClick click = item.GetComponent<LevelEditorPaletteClick>();
                if (click == null) click = item.AddComponent<LevelEditorPaletteClick>();
                click.InitNegative(this, i);
                if (i == _selectedValue && _selectedNegative && !_selectedIsBonus && !_selectedIsEmpty) _pendingSelectionCursorTarget = item.GetComponent<RectTransform>();
            }
            // Re-point the selection cursor at a randomize brush that was selected
            // before this rebuild (selection persists across palette rebuilds).
            if (_selectedRandom != null && _selectedRandom.Value != LevelData.CellType.RandomBonus &&
                _randomPaletteItems.TryGetValue(_selectedRandom.Value, out RectTransform randomTarget) &&
                randomTarget != null)
            {
                if (selectionCursor != null)
                {
                    selectionCursor.gameObject.SetActive(true);
                    selectionCursor.SetTarget(randomTarget);
                }
            }
            else if (_selectedRandom == null)
            {
                if (_selectedIsEmpty)
                {
                    // The Empty tile is the first child because it is instantiated first.
                    Transform first = numberPaletteContainer.childCount > 0 ? numberPaletteContainer.GetChild(0) : null;
                    if (first != null && selectionCursor != null)
                    {
                        selectionCursor.gameObject.SetActive(true);
                        selectionCursor.SetTarget(first as RectTransform);
                    }
                }
                else if (!_selectedIsBonus && _pendingSelectionCursorTarget != null)
                {
                    if (selectionCursor != null)
                    {
                        selectionCursor.gameObject.SetActive(true);
                        selectionCursor.SetTarget(_pendingSelectionCursorTarget);
                    }
                }
            }
            _pendingSelectionCursorTarget = null;
            _paletteEverBuilt = true;
            RefreshSelectionLabel();
            RefreshPaletteMatchHighlights();
        }

        private void BuildBonusPalette()
        {
            if (bonusPaletteContainer == null || bonusPaletteItemPrefab == null) return;
            // Tiles are built once per screen instance; later calls only repaint them.
            if (_bonusPaletteItems.Count > 0)
            {
                RefreshBonusPaletteVisuals();
                return;
            }

            // Random bonus (RB) tile first.
            CreateRandomPaletteItem(bonusPaletteItemPrefab, bonusPaletteContainer, LevelData.CellType.RandomBonus);

            for (int i = 0; i < LevelData.BonusTypeNames.Length; i++)
            {
                GameObject item = Instantiate(bonusPaletteItemPrefab, bonusPaletteContainer);
                item.SetActive(true);
                TextMeshProUGUI txt = item.GetComponentInChildren<TextMeshProUGUI>();
                // Bonuses with an icon sprite show the same icon as the in-game matrix
                // cell instead of plain text.
                Sprite paletteBonusIcon = GetEditorBonusIconFor(i);
                // Hover tooltips are set up only for these card-effect and matrix-effect types;
                // other bonus tiles get none.
                bool isCardEffect = i == LevelData.UltimateBonusTypeIndex || i == LevelData.BombBonusTypeIndex || i == LevelData.DiamondBonusTypeIndex || i == LevelData.TntBonusTypeIndex || i == LevelData.TeleportBonusTypeIndex || LevelData.IsMatrixEffectBonus(i);
                (string title, string tooltip)? bonusTooltip = isCardEffect
                    ? ((string title, string tooltip)?)Singleton<LocalizationManager>.Instance.GetBonusTooltip(i, "")
                    : null;
                if (paletteBonusIcon != null)
                {
                    if (txt != null) txt.gameObject.SetActive(false);
                    GameObject iconObj = new GameObject("Icon", typeof(RectTransform));
                    iconObj.transform.SetParent(item.transform, false);
                    RectTransform iconRect = iconObj.GetComponent<RectTransform>();
                    iconRect.anchorMin = new Vector2(0.5f, 0.5f);
                    iconRect.anchorMax = new Vector2(0.5f, 0.5f);
                    iconRect.pivot = new Vector2(0.5f, 0.5f);
                    iconRect.sizeDelta = new Vector2(50f, 50f);
                    iconRect.anchoredPosition = Vector2.zero;
                    Image iconImage = iconObj.AddComponent<Image>();
                    iconImage.sprite = paletteBonusIcon;
                    iconImage.preserveAspect = true;
                    BonusIdleAnimation.Apply(iconObj, i);
                    // The palette button (Image) sits BEHIND the icon - needs a raycast
                    // target of its own for LevelEditorPaletteClick's click handling.
                    Image itemBg = item.GetComponent<Image>();
                    if (itemBg != null) itemBg.raycastTarget = true;
                    // HoverTooltip is looked up by name in Assembly-CSharp and configured by
                    // reflection through its tooltipPrefab field and SetBonusStyle method. If the
                    // type is not found, the tile gets no tooltip.
                    System.Type hoverType = System.Type.GetType("MelvaRex.UI.HoverTooltip, Assembly-CSharp");
                    if (hoverType != null && isCardEffect)
                    {
                        Component hover = item.AddComponent(hoverType);
                        hoverType.GetField("tooltipPrefab").SetValue(hover, sharedHoverTooltipPrefab);
                        hoverType.GetMethod("SetBonusStyle").Invoke(hover, new object[] { bonusTooltip.Value.title, bonusTooltip.Value.tooltip });
                    }
                }
                else if (txt != null)
                {
                    txt.text = LevelData.BonusTypeNames[i];
                }
                LevelEditorPaletteClick click = item.GetComponent<LevelEditorPaletteClick>();
                if (click == null) click = item.AddComponent<LevelEditorPaletteClick>();
                click.Init(this, true, i);
                _bonusPaletteItems.Add(item);
            }
            RefreshBonusPaletteVisuals();
            // Re-point the cursor at a still-selected RandomBonus or bonus item.
            if (_selectedRandom == LevelData.CellType.RandomBonus &&
                selectionCursor != null &&
                _randomPaletteItems.TryGetValue(LevelData.CellType.RandomBonus, out RectTransform rbTarget) &&
                rbTarget != null)
            {
                selectionCursor.gameObject.SetActive(true);
                selectionCursor.SetTarget(rbTarget);
            }
            else if (_selectedRandom == null && _selectedIsBonus &&
                     _selectedValue >= 0 && _selectedValue < _bonusPaletteItems.Count &&
                     selectionCursor != null)
            {
                selectionCursor.gameObject.SetActive(true);
                selectionCursor.SetTarget(_bonusPaletteItems[_selectedValue].GetComponent<RectTransform>());
            }
        }

        /// Builds a palette tile (same prefab look as a slot/bonus tile) for one of
        /// the "random" brush modes, carrying its random-color/badge treatment.
        private void CreateRandomPaletteItem(GameObject prefab, Transform container, LevelData.CellType type)
        {
            // The tile is named Random_<type> and registered in _randomPaletteItems so later
            // rebuilds can re-point the cursor. The palette click component is removed and a
            // Button listener is added, so clicks go only to HandlePaletteSelectRandom.
            if (prefab == null || container == null) return;
            GameObject item = Instantiate(prefab, container);
            item.SetActive(true);
            item.name = "Random_" + type.ToString();
            string badge = RandomBadgeText(type, out Color color);
            TextMeshProUGUI txt = item.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null)
            {
                txt.gameObject.SetActive(true);
                txt.text = badge;
            }
            Image itemBg = item.GetComponent<Image>();
            if (itemBg != null) itemBg.color = color;
            LevelEditorPaletteClick click = item.GetComponent<LevelEditorPaletteClick>();
            if (click != null) DestroyImmediate(click);
            Button button = item.GetComponent<Button>();
            if (button == null) button = item.AddComponent<Button>();
            RectTransform rt = item.GetComponent<RectTransform>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => HandlePaletteSelectRandom(type, rt));
            _randomPaletteItems[type] = rt;
        }

        public void HandlePaletteSelectRandom(LevelData.CellType type, RectTransform sourceItem)
        {
            // The random type overrides the other brush fields, and _selectedValue is left as it
            // was. The choice is saved to PlayerPrefs right away.
            _selectedRandom = type;
            _selectedIsBonus = false;
            _selectedIsEmpty = false;
            _selectedNegative = false;
            _lastClickedPaletteItem = sourceItem;
            if (selectionCursor != null)
            {
                selectionCursor.gameObject.SetActive(true);
                selectionCursor.SetTarget(sourceItem);
            }
            RefreshBonusTargetInteractable();
            RefreshSelectionLabel();
            RefreshPaletteMatchHighlights();
            SaveLastSelectionPrefs();
        }

        private void RefreshBonusPaletteVisuals()
        {
            // Uniform green background; every bonus tile stays enabled.
            for (int i = 0; i < _bonusPaletteItems.Count; i++)
            {
                // The random bonus tile is not in this list and keeps its own badge colour.
                Image itemBg = _bonusPaletteItems[i].GetComponent<Image>();
                Button itemButton = _bonusPaletteItems[i].GetComponent<Button>();
                if (itemBg != null) itemBg.color = new Color(0.2f, 0.8f, 0.3f, 0.8f);
                if (itemButton != null) itemButton.interactable = true;
            }
        }

        public void HandlePaletteSelect(bool isBonus, int value, bool negative)
        {
            // Shared by number and bonus tiles. It does not move the cursor, unlike
            // HandlePaletteSelectWithSource, so HandlePaletteBonusScroll changes the brush without
            // moving it.
            _selectedIsBonus = isBonus;
            _selectedValue = value;
            _selectedNegative = negative;
            _selectedIsEmpty = false;
            _selectedRandom = null;
            RefreshBonusTargetInteractable();
            RefreshSelectionLabel();
            RefreshPaletteMatchHighlights();
            SaveLastSelectionPrefs();
        }

        /// Persist the current brush so the next editor open starts where the player left off.
        private void SaveLastSelectionPrefs()
        {
            // All five keys are written together on every brush change, and PlayerPrefs.Save
            // writes them out each time.
            PlayerPrefs.SetInt(PrefsSelectedIsBonus, _selectedIsBonus ? 1 : 0);
            PlayerPrefs.SetInt(PrefsSelectedValue, _selectedValue);
            PlayerPrefs.SetInt(PrefsSelectedNegative, _selectedNegative ? 1 : 0);
            PlayerPrefs.SetInt(PrefsSelectedIsEmpty, _selectedIsEmpty ? 1 : 0);
            PlayerPrefs.SetInt(PrefsSelectedRandom, _selectedRandom != null ? (int)_selectedRandom.Value : -1);
            PlayerPrefs.Save();
        }

        private void LoadLastSelectionPrefs()
        {
            // HasKey on the value key decides whether a brush was ever saved; if not, the default
            // brush fields stay.
            if (!PlayerPrefs.HasKey(PrefsSelectedValue)) return;
            _selectedIsBonus = PlayerPrefs.GetInt(PrefsSelectedIsBonus, 0) == 1;
            _selectedValue = PlayerPrefs.GetInt(PrefsSelectedValue, 0);
            _selectedNegative = PlayerPrefs.GetInt(PrefsSelectedNegative, 0) == 1;
            _selectedIsEmpty = PlayerPrefs.GetInt(PrefsSelectedIsEmpty, 0) == 1;
            int random = PlayerPrefs.GetInt(PrefsSelectedRandom, -1);
            // A stored -1, or any type that is not a random cell, loads as no random brush.
            _selectedRandom = (random >= 0 && LevelData.IsRandomCell((LevelData.CellType)random))
                ? (LevelData.CellType?)random
                : null;
        }

        private void RefreshPaletteMatchHighlights()
        {
            // Highlights every cell that the current brush would produce. Example: the brush -4
            // highlights Number cells whose value is -4, and a bonus brush highlights Bonus cells
            // of that type index.
            if (_current == null || _spawnedCells == null) return;
            for (int i = 0; i < _spawnedCells.Count && i < _current.explicitCells.Count; i++)
            {
                LevelData.CellDef cell = _current.explicitCells[i];
                NumberMatrixCell cellComp = _spawnedCells[i].GetComponent<NumberMatrixCell>();
                if (cellComp == null) continue;
                bool match;
                if (_selectedRandom != null)
                {
                    match = cell.type == _selectedRandom.Value;
                }
                else if (_selectedIsEmpty)
                {
                    match = cell.type == LevelData.CellType.Empty;
                }
                else if (_selectedIsBonus)
                {
                    match = cell.type == LevelData.CellType.Bonus && cell.bonusTypeIndex == _selectedValue;
                }
                else
                {
                    match = cell.type == LevelData.CellType.Number && cell.value == (_selectedNegative ? -_selectedValue : _selectedValue);
                }
                cellComp.SetHighlightOnly(match, true);
            }
        }

        public void HandlePaletteSelectEmpty(RectTransform sourceItem)
        {
            // _selectedIsBonus and _selectedValue are left as they were; only the Empty flag and
            // the random brush change.
            _selectedIsEmpty = true;
            _selectedRandom = null;
            _lastClickedPaletteItem = sourceItem;
            if (selectionCursor != null)
            {
                selectionCursor.gameObject.SetActive(true);
                selectionCursor.SetTarget(sourceItem);
            }
            RefreshSelectionLabel();
            RefreshPaletteMatchHighlights();
            SaveLastSelectionPrefs();
        }

        public void HandlePaletteSelectWithSource(bool isBonus, int value, bool negative, RectTransform sourceItem)
        {
            HandlePaletteSelect(isBonus, value, negative);
            // Same as HandlePaletteSelect, but the cursor also moves to the clicked tile.
            _lastClickedPaletteItem = sourceItem;
            if (selectionCursor != null)
            {
                selectionCursor.gameObject.SetActive(true);
                selectionCursor.SetTarget(sourceItem);
            }
        }

        public void HandlePaletteBonusScroll(int currentValue, int direction)
        {
            int total = LevelData.BonusTypeNames.Length;
            // Wraps in both directions; the second modulo keeps the result non-negative. For a
            // total of 10, current 0 with direction -1 gives ((-1 % 10) + 10) % 10 = 9, and
            // current 9 with +1 gives 0.
            int newValue = ((currentValue + direction) % total + total) % total;
            HandlePaletteSelect(true, newValue, false);
        }

        private void RefreshSelectionLabel()
        {
            if (selectionLabel == null) return;
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            // Priority: random type, then Empty, then the bonus title from the bonus tooltip, then
            // the signed number.
            string value = _selectedRandom != null
                ? loc.Get(_selectedRandom.Value == LevelData.CellType.RandomBonus
                    ? "editor.random_bonus"
                    : (_selectedRandom.Value == LevelData.CellType.RandomNumber ? "editor.random_number" : "editor.random_any"))
                : _selectedIsEmpty ? loc.Get("common.empty")
                : _selectedIsBonus ? loc.GetBonusTooltip(_selectedValue, "").Item1
                : (_selectedNegative ? -_selectedValue : _selectedValue).ToString();
            selectionLabel.text = loc.Get("editor.selected_label", ("value", value));
        }

        private void HandleRandomize()
        {
            if (_current == null) return;
            // With a bonus or Empty brush, only a sparse subset of number cells changes
            // (RandomizeScoped). Otherwise every cell is rolled again: below emptyChance gives
            // Empty, below emptyChance + malusChance gives Malus, anything else a number. With
            // chances 0.1 and 0.05, a roll of 0.08 gives Empty, 0.12 Malus and 0.5 a number.
            PushUndoSnapshot();
            _current.useExplicitGrid = true;
            _current.EnsureBonusTypeCountsSize();

            if (_selectedIsBonus)
            {
                RandomizeScoped(LevelData.CellType.Bonus, _selectedValue);
                return;
            }
            if (_selectedIsEmpty)
            {
                RandomizeScoped(LevelData.CellType.Empty, -1);
                return;
            }

            // Distribute by the level's empty/malus chances; every other cell
            // becomes a random number.
            List<int> numberIndices = new List<int>();
            for (int i = 0; i < _current.explicitCells.Count; i++)
            {
                float roll = UnityEngine.Random.value;
                LevelData.CellDef cell = _current.explicitCells[i];
                if (roll < _current.basketEmptyChance)
                {
                    cell.type = LevelData.CellType.Empty;
                }
                else if (roll < _current.basketEmptyChance + _current.basketMalusChance)
                {
                    cell.type = LevelData.CellType.Malus;
                }
                else
                {
                    cell.type = LevelData.CellType.Number;
                    cell.value = UnityEngine.Random.Range(_current.minValue, _current.maxValue + 1);
                    numberIndices.Add(i);
                }
            }

            // Shuffle only the number-cell indices, then turn each chosen type's required
            // Count into actual placements. Remaining number cells stay as numbers.
            for (int shuffle = numberIndices.Count - 1; shuffle > 0; shuffle--)
            {
                // Fisher–Yates shuffle: each position swaps with a uniformly picked index at or
                // below it, giving an unbiased order.
                int pick = UnityEngine.Random.Range(0, shuffle + 1);
                (numberIndices[shuffle], numberIndices[pick]) = (numberIndices[pick], numberIndices[shuffle]);
            }

            // cursor walks the shuffled list only once, so no cell receives two bonuses. When the
            // counts exceed the number cells, later types get fewer or none: counts [2, 1] over
            // two number cells give type 0 both and type 1 nothing.
            int cursor = 0;
            for (int type = 0; type < LevelData.BonusTypeNames.Length && type < _current.bonusTypeCounts.Count; type++)
            {
                int needed = Mathf.Clamp(_current.bonusTypeCounts[type], 0, 99);
                for (int k = 0; k < needed && cursor < numberIndices.Count; k++, cursor++)
                {
                    LevelData.CellDef cell = _current.explicitCells[numberIndices[cursor]];
                    cell.type = LevelData.CellType.Bonus;
                    cell.bonusTypeIndex = type;
                    cell.bonusLevelGuid = "";             // nahodny bonus brush - zadny konkretni cil
                }
            }
            _isDirty = true;
            RefreshAllCellVisuals();
        }

        /// Repaints a sparse random subset of the number cells with the given type.
        private void RandomizeScoped(LevelData.CellType targetType, int bonusTypeIndex)
        {
            for (int i = 0; i < _current.explicitCells.Count; i++)
            {
                LevelData.CellDef cell = _current.explicitCells[i];
                if (cell.type != LevelData.CellType.Number) continue;
                // Each number cell changes with probability 0.12, so about 6 of 50 number cells
                // change on average. An Empty target leaves the old value and bonus fields on the
                // cell.
                if (UnityEngine.Random.value >= 0.12f) continue;   // sparse
                cell.type = targetType;
                if (targetType == LevelData.CellType.Bonus)
                {
                    cell.bonusTypeIndex = bonusTypeIndex;
                    cell.bonusLevelGuid = "";         // nahodny bonus brush - zadny konkretni cil
                }
            }
            _isDirty = true;
            RefreshAllCellVisuals();
        }

        /// <summary>
        /// Returns a uniformly random enabled (count &gt; 0) bonus type index, falling back
        /// to type 0 if ALL counts are zero.
        /// </summary>
        private int PickRandomEnabledBonusType()
        {
            _current.EnsureBonusTypeCountsSize();
            List<int> enabled = new List<int>();
            for (int i = 0; i < _current.bonusTypeCounts.Count && i < LevelData.BonusTypeNames.Length; i++)
            {
                if (_current.bonusTypeCounts[i] > 0) enabled.Add(i);
            }
            if (enabled.Count == 0) return 0;
            return enabled[UnityEngine.Random.Range(0, enabled.Count)];
        }

        private void ApplyFieldsToCurrent()
        {
            // Pulls the editable fields back into _current in one pass, for the test, save and
            // discard paths. Rows, columns and isInternal are not read here; they change only
            // through their own handlers. Unparseable numbers become 0.
            if (_current == null) return;
            _current.levelName = levelNameField.text;
            int.TryParse(minValueField.text, out int min);
            _current.minValue = min;
            int.TryParse(maxValueField.text, out int max);
            _current.maxValue = max;
            _current.difficulty = (NumberMatrixGame.Difficulty)difficultyDropdown.value;
            _current.opponent = opponentDropdown.value > 0 && opponentDropdown.value - 1 < _opponents.Count
                ? _opponents[opponentDropdown.value - 1]
                : null;
            _current.randomizeNumbersEachPlay = randomNumbersToggle.isOn;
            _current.randomizeBonusesEachPlay = randomBonusesToggle.isOn;
            if (isBonusLevelToggle != null) _current.isBonusLevel = isBonusLevelToggle.isOn;
            _current.whoStarts = (NumberMatrixGame.StartPlayer)whoStartsDropdown.value;
            _current.axisAssignment = (NumberMatrixGame.AxisAssignment)axisDropdown.value;
            int.TryParse(startRowField.text, out int startRow);
            _current.startRow = startRow;
            int.TryParse(startColumnField.text, out int startColumn);
            _current.startColumn = startColumn;
        }

        private void HandleSave()
        {
            if (_current == null) return;
            // Order: pull in the fields, clear isInternal, write to the store, copy the saved data
            // into the source so its list entry matches, then retake the snapshot so the discard
            // check finds nothing changed.
            ApplyFieldsToCurrent();
            if (_current != null)
            {
                _current.isInternal = false; // any editor-made level is a normal, save-able one
            }
            if (IsStoreLevel(_currentSourceAsset))
            {
                ExternalLevelStore.Save(_current);
                // Keep the source asset in sync with what was just written.
                if (_currentSourceAsset != null && _currentSourceAsset != _current)
                {
                    // Copies into the source in place, keeping the same object that _levels and
                    // the dialog rows refer to.
                    OverwriteFromJson(LevelToJson(_current), _currentSourceAsset, _current.opponent);
                }
                LoadingIndicator.Pulse();
            }
            _isDirty = false;
            TakeSnapshot();
            // The dropdown is rebuilt so a changed levelName shows there.
            RefreshLevelDropdown();
            BuildNumberPalette();
        }

        /// <summary>
        /// Saves the current level, then saves a copy of it as a new external level,
        /// adds the copy to the level list and selects it.
        /// </summary>
        private void HandleSaveAsNew()
        {
            if (_current == null) return;
            // The current level is saved first, so the original and the copy hold the same edits.
            HandleSave();

            // The copy is made field by field rather than with CloneLevel, so it gets its own guid
            // and a name suffix. Each CellDef is copied, so cell edits to the copy do not reach
            // the original. Only the fields listed are copied; any other LevelData field keeps its
            // default.
            LevelData copy = ScriptableObject.CreateInstance<LevelData>();
            copy.EnsureGuid();
            copy.isInternal = false;
            copy.levelName = _current.levelName + " (copy)";
            copy.introText = _current.introText;
            copy.rows = _current.rows;
            copy.columns = _current.columns;
            copy.minValue = _current.minValue;
            copy.maxValue = _current.maxValue;
            copy.useExplicitGrid = _current.useExplicitGrid;
            copy.explicitCells = new List<LevelData.CellDef>();
            foreach (LevelData.CellDef cell in _current.explicitCells)
            {
                copy.explicitCells.Add(new LevelData.CellDef
                {
                    type = cell.type,
                    value = cell.value,
                    bonusTypeIndex = cell.bonusTypeIndex,
                    bonusLevelGuid = cell.bonusLevelGuid,
                });
            }
            copy.randomizeNumbersEachPlay = _current.randomizeNumbersEachPlay;
            copy.randomizeBonusesEachPlay = _current.randomizeBonusesEachPlay;
            copy.bonusTypeCounts = new List<int>(_current.bonusTypeCounts);
            copy.difficulty = _current.difficulty;
            copy.opponent = _current.opponent;
            copy.bonusCellValue = _current.bonusCellValue;
            copy.malusCellPenalty = _current.malusCellPenalty;
            copy.whoStarts = _current.whoStarts;
            copy.axisAssignment = _current.axisAssignment;
            copy.startRow = _current.startRow;
            copy.startColumn = _current.startColumn;
            copy.isBonusLevel = _current.isBonusLevel;

            ExternalLevelStore.Save(copy);
            LoadingIndicator.Pulse();
            _levels.Add(copy);
            RefreshLevelDropdown();
            levelDropdown.SetValueWithoutNotify(_levels.Count - 1);
            SelectLevel(copy);
        }

        private void HandleClear()
        {
            if (_current == null) return;
            PushUndoSnapshot();
            // Every cell becomes Empty with value 0; the bonus index and guid fields stay as they
            // were.
            for (int i = 0; i < _current.explicitCells.Count; i++)
            {
                _current.explicitCells[i].type = LevelData.CellType.Empty;
                _current.explicitCells[i].value = 0;
            }
            _current.useExplicitGrid = true;
            _isDirty = true;
            RefreshAllCellVisuals();
        }

        private void HandleFill()
        {
            if (_current == null) return;
            PushUndoSnapshot();
            for (int i = 0; i < _current.explicitCells.Count; i++)
            {
                LevelData.CellDef cell = _current.explicitCells[i];
                // Unlike HandleFillAll, an Empty brush empties every cell here; other brushes
                // paint only non-Empty cells. Undo is recorded first, and only the visuals are
                // refreshed, not the cell objects.
                if (_selectedIsEmpty)
                {
                    cell.type = LevelData.CellType.Empty;
                }
                else if (cell.type != LevelData.CellType.Empty)
                {
                    if (_selectedRandom != null)
                    {
                        cell.type = _selectedRandom.Value;
                        cell.bonusLevelGuid = "";                   // nahodny typ - zadny konkretni cil
                    }
                    else if (_selectedIsBonus)
                    {
                        cell.type = LevelData.CellType.Bonus;
                        cell.bonusTypeIndex = _selectedValue;
                        cell.bonusLevelGuid = BonusGuidForPaintedCell();
                    }
                    else
                    {
                        cell.type = LevelData.CellType.Number;
                        cell.value = _selectedNegative ? -_selectedValue : _selectedValue;
                    }
                }
            }
            _current.useExplicitGrid = true;
            _isDirty = true;
            RefreshAllCellVisuals();
        }

        private void ConfirmDiscardIfDirty(System.Action onProceed)
        {
            // Dirtiness is recomputed by comparing the current JSON with the snapshot after the
            // field values are pulled in; _isDirty is not read. With no changes, RestoreSnapshot()
            // still runs, putting back the saved opponent and refreshing the UI before proceeding.
            // Otherwise Save writes and proceeds, Discard rolls back and proceeds, and Cancel or
            // any other result does nothing.
            ApplyFieldsToCurrent();
            bool dirty = _current != null && !string.IsNullOrEmpty(_savedSnapshotJson) && LevelToJson(_current) != _savedSnapshotJson;
            if (!dirty)
            {
                _isDirty = false;
                RestoreSnapshot();
                onProceed();
                return;
            }

            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            DialogInterface dialog = null;
            dialog = Singleton<DialogManager>.Instance.ShowSystemYesNoCancelDialog(
                loc.Get("editor.save_changes_question"),
                loc.Get("common.save"),
                loc.Get("common.discard"),
                loc.Get("dialog.button.cancel"),
                (result) =>
                {
                    // dialog is assigned from this call's result and captured by the callback, so
                    // the callback can close it.
                    Singleton<DialogManager>.Instance.CloseDialog(dialog);
                    switch (result)
                    {
                        case SystemDialogYesNoCancelPopup.Result.Yes:
                            HandleSave();
                            _isDirty = false;
                            onProceed();
                            break;
                        case SystemDialogYesNoCancelPopup.Result.No:
                            RestoreSnapshot();
                            _isDirty = false;
                            onProceed();
                            break;
                        case SystemDialogYesNoCancelPopup.Result.Cancel:
                        default:
                            break;
                    }
                });
        }

        private void HandleBack()
        {
            // Leaving the editor goes through the unsaved-changes prompt before the main menu
            // opens.
            ConfirmDiscardIfDirty(() => Singleton<ScreenManager>.Instance.SwitchScreen(Type.MAIN_MENU, ScreenManager.TransitionType.FADE));
        }

        protected override void HandleBackButton()
        {
            // The platform back action takes the same path as the on-screen back button.
            HandleBack();
        }

        /// <summary>
        /// True while any cell is hovered; it becomes false whenever RebuildGrid resets the hover
        /// index to -1.
        /// </summary>
        protected override bool MouseBackBlocked => _hoveredCellIndex >= 0;
    }
}
