/*
 * Shows the saved replays as a paged list where each row can start playback or delete its replay.
 * Replays are read from ReplayManager into two parallel lists, one of data and one of file names.
 * Records that are empty or cannot be read are dropped so that a list index points to the same
 * replay in both lists. There are PageSize reusable rows, either bound from a prefab's "Content"
 * child or built in code during Awake, and RefreshRows fills them for the current page and rewires
 * their buttons each time. Init reloads from disk and hides the rows, then OnScreenEnterFinished
 * and GoToPage start a coroutine that slides the rows in from the right. While rows are hidden for
 * that reveal, FillRow leaves their alpha to the animation.
 */
using System;
using System.Collections.Generic;
using TMPro;
using MelvaRex.Controls;
using MelvaRex.Replay;
using MelvaRex.Sound;
using MelvaRex.UI;
using MelvaRex.UI.Dialog;
using MelvaRex.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens
{
    /// <summary>
    /// Screen for listing, playing back and deleting recorded replays.
    /// Each row's Button starts playback of the stored replay.
    /// </summary>
    public class ReplayScreen : BaseScreen
    {
        /// <summary>
        /// Optional; Awake wires it to HandleBack, and it is restyled only when the UI is built in
        /// code.
        /// </summary>
        [SerializeField] private Button backButton;

        // Vzhled (stejny jako maji dialogy a hi-score)
        [Header("Vzhled (stejny jako maji dialogy a hi-score)")]
        [SerializeField] private Sprite panelSprite;
        /// <summary>
        /// Used for row backgrounds, pager buttons, the page input and the restyled back button.
        /// </summary>
        [SerializeField] private Sprite buttonSprite;
        /// <summary>
        /// Fonts are assigned only when set, so a null leaves TextMeshPro's default font.
        /// </summary>
        [SerializeField] private TMP_FontAsset titleFont;
        [SerializeField] private TMP_FontAsset bodyFont;
        /// <summary>
        /// Read only by BuildBackground, which skips the texture when it is null.
        /// </summary>
        [Tooltip("Textura letajici po pozadi (jako vlocky v hlavnim menu).")]
        [SerializeField] private Texture backgroundParticleTexture;

        /// <summary>
        /// Most colours apply only to widgets built in code, but FillRow sets clearedColor or
        /// lostColor on the result text in both the built and the prefab-bound UI.
        /// </summary>
        [Header("Barvy")]
        [SerializeField] private Color titleColor = new Color(1f, 0.82f, 0.35f, 1f);
        [SerializeField] private Color rowNameColor = Color.white;
        [SerializeField] private Color rowScoreColor = new Color(1f, 0.82f, 0.35f, 1f);
        [SerializeField] private Color rowDimColor = new Color(0.65f, 0.72f, 0.85f, 1f);
        [SerializeField] private Color clearedColor = new Color(0.35f, 1f, 0.45f, 1f);
        [SerializeField] private Color lostColor = new Color(1f, 0.5f, 0.5f, 1f);

        /// <summary>
        /// Serves as both the replay count per page and the number of row widgets, because rows are
        /// reused from page to page.
        /// </summary>
        private const int PageSize = 8;

        /// <summary>
        /// Zero-based current page, clamped in RefreshRows and GoToPage; it is left unchanged when
        /// Init sees a return entry.
        /// </summary>
        private int _page;
        /// <summary>
        /// Parallel to _replayFiles: the same index is the same replay, which the delete buttons
        /// rely on.
        /// </summary>
        private readonly List<ReplayData> _replays = new List<ReplayData>();
        private readonly List<string> _replayFiles = new List<string>();

        /// <summary>
        /// Root of all screen UI; it is also the content the base screen flies in and the container
        /// the cursor scans.
        /// </summary>
        private RectTransform _content;
        private TMP_Text _titleText;
        private TMP_Text _emptyText;
        private RectTransform _listPanel;
        /// <summary>
        /// Holds at most PageSize rows; on the prefab path a missing "RowN" child is skipped, so
        /// the list can be shorter.
        /// </summary>
        private readonly List<RowWidgets> _rows = new List<RowWidgets>();

        // Replikuji stranovani stejne jako hi-score (Pager_|< < [ 1 ] celkem > >|).
        private RectTransform _pagerRow;
        /// <summary>
        /// Shows the one-based page number; submitted text goes through HandlePageInputSubmit.
        /// </summary>
        private TMP_InputField _pageInput;
        private TMP_Text _pageTotalText;

        private TMP_Text _headerDate;
        private TMP_Text _headerMode;
        private TMP_Text _headerOpponent;
        private TMP_Text _headerResult;
        private TMP_Text _headerScore;
        /// <summary>
        /// Handle of the running reveal, kept so a new reveal or Clear can stop it first.
        /// </summary>
        private Coroutine _rowRevealRoutine;
        /// <summary>
        /// Found or added lazily by RefreshCursor.
        /// </summary>
        private MenuCursorController _cursor;

        // Odjezd/prijezd radku pri vstupu na obrazovku.
        private static readonly Vector2 RowRevealOffset = new Vector2(400f, 0f);
        /// <summary>
        /// True from HideRowsForReveal until the reveal coroutine finishes; FillRow reads it to
        /// avoid overwriting the animated alpha.
        /// </summary>
        private bool _rowsAwaitingReveal;
        /// <summary>
        /// With eight rows the whole reveal takes 0.05 * 7 + 0.22 = 0.57 seconds of unscaled time.
        /// </summary>
        private const float RowRevealDuration = 0.22f;
        private const float RowRevealDelay = 0.05f;

        /// <summary>
        /// Assigned only by BindExistingUi; RefreshPager null-checks each one before setting
        /// interactable.
        /// </summary>
        private Button _pagerFirst;
        private Button _pagerPrev;
        private Button _pagerNext;
        private Button _pagerLast;

        /// <summary>
        /// Groups the widgets of one reusable list row so they can be filled, animated and wired
        /// together.
        /// </summary>
        private class RowWidgets
        {
            public RectTransform root;
            public CanvasGroup group;
            public Button button;
            public TMP_Text date;
            public TMP_Text mode;
            public TMP_Text opponent;
            public TMP_Text score;
            public TMP_Text result;
            public Button deleteButton;
            /// <summary>
            /// Anchored position captured when the row is created or bound; the reveal animates
            /// from restPos + RowRevealOffset back to this.
            /// </summary>
            public Vector2 restPos;
        }

        /// <summary>
        /// Identifies this screen to ScreenManager.
        /// </summary>
        public override Type type => Type.REPLAY;

        /// <summary>
        /// Builds or binds the UI once and starts the rows hidden so the first entry can reveal
        /// them.
        /// </summary>
        public void Awake()
        {
            if (backButton != null)
                backButton.onClick.AddListener(HandleBack);
            BuildUi();
            HideRowsForReveal();
        }

        /// <summary>
        /// Reloads replays from disk on every entry and hides the rows again so
        /// OnScreenEnterFinished can reveal them; completed is called before this method returns.
        /// </summary>
        public override void Init(Action completed)
        {
            PlayMenuMusic();
            // Pri navratu z prehravani zustava puvodni strana, jinak se zacina od prvni.
            if (!ScreenManager.Instance.ConsumeReturnEntry()) _page = 0;
            LoadReplays();
            RefreshAll();
            HideRowsForReveal();
            completed();
        }

        /// <summary>
        /// The base screen animates _content during the screen transition.
        /// </summary>
        protected override RectTransform ResolveScreenFlyContent() => _content;

        /// <summary>
        /// Rows slide in only after the screen's own enter animation has ended.
        /// </summary>
        protected override void OnScreenEnterFinished() => StartRowReveal();

        /// <summary>
        /// Rebuild the navigation grid so newly (re)created rows participate.
        /// </summary>
        private void RefreshCursor()
        {
            // Created on first use with grid navigation and the replay cursor sound; later calls
            // only rebuild the grid.
            if (_cursor == null)
            {
                _cursor = GetComponent<MenuCursorController>();
                if (_cursor == null) _cursor = gameObject.AddComponent<MenuCursorController>();
                _cursor.gridNavigation = true;
                _cursor.Sound = MenuCursorSound.Replay;
            }
            // Rebuilt after every row refresh because rows are shown, hidden and rewired per page.
            _cursor.BuildFromContainers(_content, transform);
            // Highlights date, mode and opponent texts and the delete button's graphic together
            // with the row button; score and result text are left out.
            foreach (var row in _rows)
            {
                if (row == null || row.button == null) continue;
                Graphic extra = row.deleteButton != null ? row.deleteButton.targetGraphic : null;
                _cursor.SetEntryHighlightExtras(row.button,
                    new[] { row.date, row.mode, row.opponent },
                    extra != null ? new[] { extra } : null);
            }
        }

        /// <summary>
        /// Stops any running reveal and leaves rows hidden, so the next entry starts from the
        /// hidden state rather than mid-animation.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            if (_rowRevealRoutine != null)
            {
                StopCoroutine(_rowRevealRoutine);
                _rowRevealRoutine = null;
            }
            HideRowsForReveal();
        }

        /// <summary>
        /// Rebuilds both parallel lists in the order ListReplayFiles returns the file names.
        /// </summary>
        private void LoadReplays()
        {
            _replays.Clear();
            _replayFiles.Clear();
            foreach (string fileName in ReplayManager.Instance.ListReplayFiles())
            {
                ReplayData data = ReplayManager.Instance.LoadReplay(fileName);
                // Seznam i delete musi videt stejny index, takze prazdne/poskozene zaznamy preskakujeme uz tady.
                if (data == null || data.levelEntries == null || data.levelEntries.Count == 0) continue;
                _replays.Add(data);
                _replayFiles.Add(fileName);
            }
        }

        /// <summary>
        /// For example, 17 replays give ceil(2.125) = 3 pages; zero replays still give 1 page, so
        /// clamping to TotalPages - 1 never has a negative upper bound.
        /// </summary>
        private int TotalPages => Mathf.Max(1, Mathf.CeilToInt(_replays.Count / (float)PageSize));

        /// <summary>
        /// Texts go first because RefreshLocalizedTexts also refills the rows, and the cursor is
        /// rebuilt last so it sees which rows are active.
        /// </summary>
        private void RefreshAll()
        {
            RefreshLocalizedTexts();
            RefreshPager();
            RefreshCursor();
        }

        /// <summary>
        /// Each lookup falls back to the built-in text when localization is missing or has no entry
        /// for the key.
        /// </summary>
        protected override void RefreshLocalizedTexts()
        {
            if (_titleText != null) _titleText.text = Loc("replay.title", "ZAZNAMY HER");
            if (_headerDate != null) _headerDate.text = Loc("replay.col_date", "DATUM");
            if (_headerMode != null) _headerMode.text = Loc("replay.col_mode", "REZIM");
            if (_headerOpponent != null) _headerOpponent.text = Loc("replay.col_opponent", "SOUPER");
            if (_headerResult != null) _headerResult.text = Loc("replay.col_result", "RESULT");
            if (_headerScore != null) _headerScore.text = Loc("replay.col_score", "SKORE");
            if (_emptyText != null) _emptyText.text = Loc("replay.empty", "Zatim tu neni zadny zaznam.");
            // Rows are refilled here because their mode, result and opponent texts are localized
            // too.
            RefreshRows();
        }

        /// <summary>
        /// Fills the visible rows from the current page and rewires their play and delete actions;
        /// rows past the end of the list are deactivated.
        /// </summary>
        private void RefreshRows()
        {
            bool empty = _replays.Count == 0;
            if (_emptyText != null) _emptyText.gameObject.SetActive(empty);
            if (_listPanel != null) _listPanel.gameObject.SetActive(!empty);

            // Clamping keeps the page valid when the list shrinks, for example after the last
            // replay on the last page is deleted.
            _page = Mathf.Clamp(_page, 0, TotalPages - 1);
            int offset = _page * PageSize;
            for (int i = 0; i < _rows.Count; i++)
            {
                RowWidgets row = _rows[i];
                // Page 2 (zero-based), row 3 maps to replay index 2 * 8 + 3 = 19.
                int replayIndex = offset + i;
                bool shown = replayIndex < _replays.Count;
                // Inactive rows are skipped by the reveal and by the cursor grid.
                row.root.gameObject.SetActive(shown);
                if (!shown) continue;

                ReplayData data = _replays[replayIndex];
                FillRow(row, data);

                // The lambda binds this row's replay for the current page.
                ReplayData captured = data;
                if (row.button != null)
                {
                    // Listeners are cleared first because rows are reused on every refresh;
                    // otherwise one click would trigger several replays.
                    row.button.onClick.RemoveAllListeners();
                    row.button.onClick.AddListener(() => HandlePlayReplay(captured));
                    // Stary zaznam jsme ulozili, ale uz realne nepujde pustit - Play je mrtve tlacitko.
                    row.button.interactable = captured.CanBePlayed;
                }

                if (row.deleteButton != null)
                {
                    // Soubor je odvozeny od indexu zaznamu, radek samotny o nem nic nevi.
                    string fileName = replayIndex < _replayFiles.Count ? _replayFiles[replayIndex] : null;
                    row.deleteButton.onClick.RemoveAllListeners();
                    row.deleteButton.onClick.AddListener(() => HandleDeleteReplay(fileName, captured));
                    row.deleteButton.interactable = !string.IsNullOrEmpty(fileName);

                    // The cursor skips delete buttons; deleting by keyboard goes through the
                    // MenuDelete binding in Update instead.
                    if (row.deleteButton.GetComponent<MenuCursorIgnore>() == null)
                        row.deleteButton.gameObject.AddComponent<MenuCursorIgnore>();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation in a system yes/no dialog and, on yes, deletes the file, reloads
        /// the list and refreshes the screen.
        /// </summary>
        private void HandleDeleteReplay(string fileName, ReplayData data)
        {
            if (string.IsNullOrEmpty(fileName)) return;

            string stamp = "?";
            // Takes the first ten characters and five characters starting at index 11, joined by
            // one space; a stamp shorter than 16 characters shows "?".
            if (!string.IsNullOrEmpty(data.recordedAtIso) && data.recordedAtIso.Length >= 16)
                stamp = data.recordedAtIso.Substring(0, 10) + " " + data.recordedAtIso.Substring(11, 5);

            // Without a dialog manager nothing happens and nothing is deleted.
            DialogManager dialogs = Singleton<DialogManager>.Instance;
            if (dialogs == null) return;

            // Declared before it is assigned so the callback can close the dialog it belongs to.
            DialogInterface confirm = null;
            confirm = dialogs.ShowSystemYesNoDialog(
                Loc("replay.delete_confirm", "Smazat zaznam {date} ({opponent})? Tohle nelze vzit zpet.")
                    .Replace("{date}", stamp)
                    .Replace("{opponent}", DescribeOpponents(data)),
                null, null,
                confirmed =>
                {
                    // Dialog se sam nezavira, zavirame ho rucne.
                    dialogs.CloseDialog(confirm, false, null);
                    // The dialog is closed before this check, so a "no" only closes it.
                    if (!confirmed) return;

                    // On failure the list is not reloaded, so the row stays as it was.
                    if (!ReplayManager.Instance.DeleteReplay(fileName))
                    {
                        Debug.LogWarning($"[ReplayScreen] Zaznam '{fileName}' se nepodarilo smazat.");
                        return;
                    }
                    // Reloading from disk rebuilds both parallel lists, so the row indices match
                    // the files again.
                    LoadReplays();
                    RefreshAll();
                },
                false,
                false,
                Loc("replay.delete_title", "SMAZAT ZAZNAM"));
        }

        /// <summary>
        /// Writes one replay into a row: stamp with version, localized mode, opponent summary,
        /// total score and a coloured result.
        /// </summary>
        private void FillRow(RowWidgets row, ReplayData data)
        {
            string stamp = "?";
            if (!string.IsNullOrEmpty(data.recordedAtIso) && data.recordedAtIso.Length >= 16)
                stamp = data.recordedAtIso.Substring(0, 10) + "  " + data.recordedAtIso.Substring(11, 5);
            // Gives an empty suffix when no version is stored.
            string version = string.IsNullOrEmpty(data.gameVersion) ? "" : "  v" + data.gameVersion;
            // U nehratelneho stareho zaznamu je videt, proc je Play zablokovane.
            if (!data.CanBePlayed) version += "  (" + Loc("replay.old_format", "stary zaznam") + ")";
            // Datum je hlavni cast radku, verze jde stranou v mensim pismu.
            row.date.text = stamp + "<size=70%><alpha=#99>" + version + "<alpha=#FF></size>";
            row.mode.text = LocalizedModeName(data.modeName);
            row.opponent.text = DescribeOpponents(data);

            // The score is the sum of TotalContribution over every level entry, and N0 formats it
            // with the current culture's group separators.
            int score = 0;
            if (data.levelEntries != null)
                foreach (ReplayLevelEntry level in data.levelEntries)
                    score += level.TotalContribution();
            row.score.text = score.ToString("N0");

            // completedAllLevels alone chooses the cleared or lost text and colour.
            bool cleared = data.completedAllLevels;
            row.result.text = cleared ? Loc("replay.result_cleared", "DOHRANO") : Loc("replay.result_lost", "PROHRA");
            row.result.color = cleared ? clearedColor : lostColor;
            // Behem odjezdu radku pruhlednost ridi animace (HideRowsForReveal).
            if (_rowsAwaitingReveal) return;

            // Unplayable replays stay visible but are dimmed to 0.45 alpha.
            row.group.alpha = data.CanBePlayed ? 1f : 0.45f;
        }

        /// <summary>
        /// Runs the base screen's update first, then checks the delete key binding in the screen
        /// input context.
        /// </summary>
        private void Update()
        {
            base.Update();

            if (!KeyBinds.WasPressed(InputActionId.MenuDelete, KeyBinds.InputContext.Screen)) return;
            TryDeleteSelectedRow();
        }

        /// <summary>
        /// Finds the row whose play button the cursor has selected and presses its delete button,
        /// so the keyboard follows the same confirm dialog as a click.
        /// </summary>
        private void TryDeleteSelectedRow()
        {
            if (_cursor == null) return;

            Button selected = _cursor.CurrentButton;
            // Nothing happens when the selection is not a row button, such as the back button.
            if (selected == null) return;

            foreach (RowWidgets row in _rows)
            {
                if (row.button != selected) continue;
                if (row.deleteButton == null) return;

                // A disabled delete button plays the denied sound instead.
                if (!row.deleteButton.interactable)
                {
                    if (Singleton<UiSfx>.Instance != null) Singleton<UiSfx>.Instance.PlayDenied();
                    return;
                }
                row.deleteButton.onClick.Invoke();
                return;
            }
        }

        /// <summary>
        /// Lokalizovany nazev rezimu podle ulozeneho modeName.
        /// </summary>
        private static string LocalizedModeName(string modeName)
        {
            // Any mode name containing "Never", in any case, maps to the never-ending label; null,
            // empty and every other name map to story.
            bool neverEnding = !string.IsNullOrEmpty(modeName) && modeName.IndexOf("Never", System.StringComparison.OrdinalIgnoreCase) >= 0;
            return Loc(neverEnding ? "hiscore.tab_neverending" : "hiscore.tab_story", neverEnding ? "NEVER ENDING" : "STORY");
        }

        /// <summary>
        /// Souper prvniho levelu, pri vice zapocitanych levelech doplneny o " +N".
        /// </summary>
        private static string DescribeOpponents(ReplayData data)
        {
            // With no level entries the opponent column shows "-".
            if (data.levelEntries == null || data.levelEntries.Count == 0) return "-";

            // Souper muze byt bez jmena - pak jde zobrazit levelName.
            string first = data.levelEntries[0].opponentName;
            // Falls back to the level name, then to "?", when the opponent has no stored name.
            if (string.IsNullOrEmpty(first)) first = data.levelEntries[0].levelName;
            if (string.IsNullOrEmpty(first)) first = "?";

            // The lookup uses the raw stored opponentName, not the fallback; a match replaces the
            // text with the opponent's localized name.
            CpuOpponent found = Singleton<StoryModeManager>.Instance != null
                ? Singleton<StoryModeManager>.Instance.FindOpponentByName(data.levelEntries[0].opponentName)
                : null;
            if (found != null) first = GetLocalizedOpponentName(found);

            // CountedLevelCount, not the list length, sets the suffix: for example, 4 counted
            // levels give "Name +3", and 1 gives just the name.
            int counted = data.CountedLevelCount();
            return counted > 1 ? first + " +" + (counted - 1) : first;
        }

        private static string GetLocalizedOpponentName(CpuOpponent opponent) => opponent.GetLocalizedName();

        /// <summary>
        /// Shows the pager only when the replays do not fit on one page, and sets the page number,
        /// the total and which buttons are enabled.
        /// </summary>
        private void RefreshPager()
        {
            bool show = _replays.Count > PageSize;
            if (_pagerRow != null) _pagerRow.gameObject.SetActive(show);
            if (!show) return;

            // Displays the page one-based without raising the input field's change event.
            if (_pageInput != null) _pageInput.SetTextWithoutNotify((_page + 1).ToString());
            // Cislo je zaroven videt v poli vlevo, tady jde jen o celkovy pocet stran.
            if (_pageTotalText != null) _pageTotalText.text = Loc("hiscore.page_of", "/ {total}").Replace("{total}", TotalPages.ToString());
            // First and previous are enabled only after page 0; next and last only before the
            // final page.
            if (_pagerFirst != null) _pagerFirst.interactable = _page > 0;
            if (_pagerPrev != null) _pagerPrev.interactable = _page > 0;
            if (_pagerNext != null) _pagerNext.interactable = _page < TotalPages - 1;
            if (_pagerLast != null) _pagerLast.interactable = _page < TotalPages - 1;
        }

        /// <summary>
        /// Any requested page is clamped; passing int.MaxValue lands on the last page.
        /// </summary>
        private void GoToPage(int page)
        {
            int clamped = Mathf.Clamp(page, 0, TotalPages - 1);
            // Staying on the same page only refreshes the pager, which also restores the input
            // text after an out-of-range or unchanged entry.
            if (clamped == _page)
            {
                RefreshPager();
                return;
            }
            _page = clamped;
            // A real page change plays the click, refills rows, updates the pager, rebuilds the
            // cursor grid and replays the slide-in.
            PlayTabClick();
            RefreshRows();
            RefreshPager();
            RefreshCursor();

            StartRowReveal();
        }

        /// <summary>
        /// Handles submitted page text: converts it to a page index and moves there, or restores
        /// the field when it is not a number.
        /// </summary>
        private void HandlePageInputSubmit(string value)
        {
            if (!int.TryParse(value, out int number))
            {
                RefreshPager();
                return;
            }
            // Input is one-based, so entering 3 goes to index 2; 0 or negative numbers clamp to
            // the first page.
            GoToPage(number - 1);
        }
        /// <summary>
        /// Plays the UI click sound when a UiSfx instance exists.
        /// </summary>
        private static void PlayTabClick()
        {
            if (Singleton<UiSfx>.Instance != null) Singleton<UiSfx>.Instance.PlayClick();
        }

        /// <summary>
        /// Hands the replay to GameScreen through the static PendingReplay and switches to the game
        /// screen with a fade.
        /// </summary>
        private void HandlePlayReplay(ReplayData data)
        {
            // Jistota pro cele telo: nikdy nespustime to co slo oznamit jako nehratelne.
            if (data == null || !data.CanBePlayed) return;

            GameScreen.PendingReplay = data;
            // The return target is paired with the ConsumeReturnEntry check in Init that keeps
            // _page after playback.
            ScreenManager.Instance.SetReturnTarget(BaseScreen.Type.REPLAY);
            ScreenManager.Instance.SwitchScreen(BaseScreen.Type.GAME, ScreenManager.TransitionType.FADE);
        }

        /// <summary>
        /// Always goes back to the main menu with a fade.
        /// </summary>
        private void HandleBack()
        {
            ScreenManager.Instance.SwitchScreen(BaseScreen.Type.MAIN_MENU, ScreenManager.TransitionType.FADE);
        }

        /// <summary>
        /// Routes the base screen's back input to the same handler as the back button.
        /// </summary>
        protected override void HandleBackButton() => HandleBack();

        /// <summary>
        /// Sets the reveal flag and puts every row 400 units right of its rest position at zero
        /// alpha.
        /// </summary>
        private void HideRowsForReveal()
        {
            _rowsAwaitingReveal = true;
            foreach (RowWidgets row in _rows)
            {
                if (row.group != null) row.group.alpha = 0f;
                if (row.root != null) row.root.anchoredPosition = row.restPos + RowRevealOffset;
            }
        }

        /// <summary>
        /// Stops any running reveal so two coroutines never move the same rows.
        /// </summary>
        private void StartRowReveal()
        {
            if (_rowRevealRoutine != null) StopCoroutine(_rowRevealRoutine);
            _rowRevealRoutine = StartCoroutine(RowRevealRoutine());
        }

        /// <summary>
        /// Staggers the rows so row i starts i * 0.05 seconds later, driven by unscaled time so it
        /// also runs when timeScale is zero.
        /// </summary>
        private System.Collections.IEnumerator RowRevealRoutine()
        {
            HideRowsForReveal();

            float elapsed = 0f;
            float total = RowRevealDelay * Mathf.Max(0, _rows.Count - 1) + RowRevealDuration;
            while (elapsed < total)
            {
                elapsed += Time.unscaledDeltaTime;
                for (int i = 0; i < _rows.Count; i++)
                {
                    RowWidgets row = _rows[i];
                    if (!row.root.gameObject.activeSelf) continue;

                    // The per-row progress is clamped to 0..1; for row 2 at 0.21 seconds, t =
                    // (0.21 - 0.10) / 0.22 = 0.5.
                    float t = Mathf.Clamp01((elapsed - i * RowRevealDelay) / RowRevealDuration);
                    // Cubic ease-out: t = 0.5 gives 1 - 0.125 = 0.875, so movement is fast at
                    // first and slow near the rest position.
                    float eased = 1f - (1f - t) * (1f - t) * (1f - t);
                    row.root.anchoredPosition = Vector2.Lerp(row.restPos + RowRevealOffset, row.restPos, eased);
                    // Alpha follows the unshaped t, so rows fade in linearly while they
                    // decelerate.
                    row.group.alpha = t;
                }
                yield return null;
            }

            // Snaps every row to its exact end state, since the last frame can stop short of t =
            // 1.
            foreach (RowWidgets row in _rows)
            {
                row.root.anchoredPosition = row.restPos;
                row.group.alpha = 1f;
            }
            _rowsAwaitingReveal = false;
            // Clears the flag before refilling so FillRow can dim unplayable rows again after the
            // animation forced alpha to 1.
            RefreshRows();
            _rowRevealRoutine = null;
        }

        /// <summary>
        /// Binds to a prefab-built "Content" child when there is one; otherwise builds the title,
        /// empty text, list panel, header, rows and pager in code.
        /// </summary>
        private void BuildUi()
        {
            // Je-li obrazovka uz v prefabu, jen se navazeme na existujici UI.
            RectTransform existingContent = transform.Find("Content") as RectTransform;
            if (existingContent != null) { BindExistingUi(existingContent); return; }

            // Content stretches over the whole screen with zero offsets.
            _content = CreateRect("Content", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _titleText = CreateText("Title", _content, titleFont, 72f, titleColor, TextAlignmentOptions.Center);
            AnchorTop(_titleText.rectTransform, 1500f, 90f, -30f);
            // The title pulses between its colour and white.
            var flash = _titleText.gameObject.AddComponent<FlashColor>();
            flash.SetPulseMode();
            flash.SetFlashColorValue(Color.white);

            _emptyText = CreateText("Empty", _content, bodyFont, 28f, rowDimColor, TextAlignmentOptions.Center);
            SetRect(_emptyText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1000f, 200f));
            _emptyText.textWrappingMode = TextWrappingModes.Normal;

            // The list panel is 1400 by 560, hangs from the top centre 170 units down, and gets
            // its top pivot after SetRect because SetRect resets the pivot to the centre.
            _listPanel = CreateRect("ListPanel", _content, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(1400f, 560f));
            _listPanel.pivot = new Vector2(0.5f, 1f);
            Image panelImage = _listPanel.gameObject.AddComponent<Image>();
            panelImage.sprite = panelSprite;
            panelImage.type = Image.Type.Sliced;

            // The header spans the panel width minus 60 and sits 14 units below its top edge.
            RectTransform header = CreateRect("Header", _listPanel, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -14f), new Vector2(-60f, 34f));
            header.pivot = new Vector2(0.5f, 1f);
            _headerDate = CreateHeaderCell(header, "Col_Date", 0f, 330f, TextAlignmentOptions.Left);
            _headerMode = CreateHeaderCell(header, "Col_Mode", 340f, 300f, TextAlignmentOptions.Left);
            _headerOpponent = CreateHeaderCell(header, "Col_Opponent", 650f, 340f, TextAlignmentOptions.Left);
            _headerResult = CreateHeaderCell(header, "Col_Result", 650f, 340f, TextAlignmentOptions.Left);
            _headerScore = CreateHeaderCell(header, "Col_Score", -20f, 220f, TextAlignmentOptions.Right, rightAligned: true);

            // All PageSize rows are created up front and then only filled or hidden.
            for (int i = 0; i < PageSize; i++) _rows.Add(CreateRow(i));

            // The pager sits 770 units below the top, with buttons at -330, -240, 240 and 330
            // around the page input and total text.
            _pagerRow = CreateRect("Pager", _content, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -770f), new Vector2(900f, 60f));
            CreatePagerButton(_pagerRow, "Pager_|<", -330, () => GoToPage(0));
            CreatePagerButton(_pagerRow, "Pager_<", -240, () => GoToPage(_page - 1));
            _pageInput = CreatePageInput(_pagerRow, -80);
            _pageTotalText = CreateText("PageTotal", _pagerRow, bodyFont, 24f, rowDimColor, TextAlignmentOptions.Left);
            SetRect(_pageTotalText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(90f, 0f), new Vector2(180f, 44f));
            CreatePagerButton(_pagerRow, "Pager_>", 240, () => GoToPage(_page + 1));
            CreatePagerButton(_pagerRow, "Pager_>|", 330, () => GoToPage(int.MaxValue));

            // Moves the back button to the bottom centre, 40 units up, using the shared sprite and
            // font.
            StyleExistingButton(backButton, new Vector2(0f, 40f));
        }

        /// <summary>
        /// Adds a full-screen star-field layer named "Background" unless one already exists.
        /// </summary>
        private void BuildBackground()
        {
            if (transform.Find("Background") != null) return;

            RectTransform bg = CreateRect("Background", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Placed as the first child so it draws behind all other UI.
            bg.SetAsFirstSibling();

            StarField starField = bg.gameObject.AddComponent<StarField>();
            starField.raycastTarget = false;
            if (backgroundParticleTexture != null) starField.SetStarTexture(backgroundParticleTexture);
            starField.SetStarColor(new Color(0.7f, 0.85f, 1f, 0.10f));
            starField.SetEnableRotation(true);
            starField.ConfigureField(16, 12f, 440f, 25f, 130f, new Vector2(-0.35f, 1f));
        }

        /// <summary>
        /// Looks up the prefab's widgets by child name; any piece not found stays null, which the
        /// title, header and pager code tolerates through its null checks.
        /// </summary>
        private void BindExistingUi(RectTransform content)
        {
            _content = content;
            _titleText = FindIn<TMP_Text>(content, "Title");
            _emptyText = FindIn<TMP_Text>(content, "Empty");
            _listPanel = content.Find("ListPanel") as RectTransform;
            Transform header = _listPanel != null ? _listPanel.Find("Header") : null;
            _headerDate = FindIn<TMP_Text>(header, "Col_Date");
            _headerMode = FindIn<TMP_Text>(header, "Col_Mode");
            _headerOpponent = FindIn<TMP_Text>(header, "Col_Opponent");
            _headerResult = FindIn<TMP_Text>(header, "Col_Result");
            _headerScore = FindIn<TMP_Text>(header, "Col_Score");
            _pagerRow = content.Find("Pager") as RectTransform;
            if (_pagerRow != null)
            {
                _pageInput = FindIn<TMP_InputField>(_pagerRow, "PageInput");
                _pageTotalText = FindIn<TMP_Text>(_pagerRow, "PageTotal");
                if (_pageInput != null)
                {
                    // Removing before adding keeps repeated binding from registering the handler
                    // twice.
                    _pageInput.onEndEdit.RemoveListener(HandlePageInputSubmit);
                    _pageInput.onEndEdit.AddListener(HandlePageInputSubmit);
                }
                _pagerFirst = BindPagerButton(_pagerRow, "Pager_|<", () => GoToPage(0));
                _pagerPrev = BindPagerButton(_pagerRow, "Pager_<", () => GoToPage(_page - 1));
                _pagerNext = BindPagerButton(_pagerRow, "Pager_>", () => GoToPage(_page + 1));
                _pagerLast = BindPagerButton(_pagerRow, "Pager_>|", () => GoToPage(int.MaxValue));
            }

            // Rows are gathered from children "Row0" to "Row7"; a missing one is skipped, so later
            // rows move up to lower list indices.
            _rows.Clear();
            if (_listPanel != null)
            {
                for (int i = 0; i < PageSize; i++)
                {
                    RectTransform row = _listPanel.Find("Row" + i) as RectTransform;
                    if (row == null) continue;
                    RowWidgets widgets = new RowWidgets
                    {
                        root = row,
                        group = row.GetComponent<CanvasGroup>(),
                        button = row.GetComponent<Button>(),
                        date = FindIn<TMP_Text>(row, "Date"),
                        mode = FindIn<TMP_Text>(row, "Mode"),
                        opponent = FindIn<TMP_Text>(row, "Opponent"),
                        score = FindIn<TMP_Text>(row, "Score"),
                        result = FindIn<TMP_Text>(row, "Result"),
                        deleteButton = FindRowDeleteButton(row),
                        restPos = row.anchoredPosition
                    };
                    // Every row needs a CanvasGroup because the reveal and the dimming set its
                    // alpha.
                    if (widgets.group == null) widgets.group = row.gameObject.AddComponent<CanvasGroup>();
                    _rows.Add(widgets);
                }
            }
        }

        /// <summary>
        /// Builds row index at y = -62 - index * 58; row 7 lands at -468 and, at 54 high, ends at
        /// -522, inside the 560-high panel.
        /// </summary>
        private RowWidgets CreateRow(int index)
        {
            RowWidgets widgets = new RowWidgets();
            widgets.root = CreateRect("Row" + index, _listPanel, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -62f - index * 58f), new Vector2(-40f, 54f));
            widgets.root.pivot = new Vector2(0.5f, 1f);
            widgets.group = widgets.root.gameObject.AddComponent<CanvasGroup>();
            widgets.restPos = widgets.root.anchoredPosition;
            Image bg = widgets.root.gameObject.AddComponent<Image>();
            bg.sprite = buttonSprite;
            bg.type = Image.Type.Sliced;
            // The row background is the button's target graphic and is drawn at 35% alpha.
            bg.color = new Color(1f, 1f, 1f, 0.35f);
            widgets.button = widgets.root.gameObject.AddComponent<Button>();
            widgets.button.targetGraphic = bg;

            widgets.date = CreateText("Date", widgets.root, bodyFont, 24f, rowNameColor, TextAlignmentOptions.Left);
            SetRect(widgets.date.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(190f, 0f), new Vector2(330f, 0f));
            widgets.mode = CreateText("Mode", widgets.root, bodyFont, 24f, rowDimColor, TextAlignmentOptions.Left);
            SetRect(widgets.mode.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(510f, 0f), new Vector2(300f, 0f));
            widgets.opponent = CreateText("Opponent", widgets.root, bodyFont, 24f, rowNameColor, TextAlignmentOptions.Left);
            SetRect(widgets.opponent.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(830f, 0f), new Vector2(300f, 0f));
            widgets.result = CreateText("Result", widgets.root, bodyFont, 22f, clearedColor, TextAlignmentOptions.Right);
            SetRect(widgets.result.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-455f, 0f), new Vector2(240f, 0f));
            widgets.score = CreateText("Score", widgets.root, bodyFont, 28f, rowScoreColor, TextAlignmentOptions.Right);
            SetRect(widgets.score.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-185f, 0f), new Vector2(220f, 0f));
            widgets.deleteButton = FindRowDeleteButton(widgets.root);
            return widgets;
        }

        /// <summary>
        /// Finds the row's direct child named "Delete" and returns its Button, or logs a warning
        /// and returns null.
        /// </summary>
        private Button FindRowDeleteButton(RectTransform rowRoot)
        {
            if (rowRoot == null) return null;
            Transform deleteNode = rowRoot.Find("Delete");
            if (deleteNode != null) return deleteNode.GetComponent<Button>();

            Debug.LogWarning($"[ReplayScreen] Radek '{rowRoot.name}' nema ve scene tlacitko 'Delete' - zaznam z nej nepujde smazat.");
            return null;
        }

        /// <summary>
        /// A lookup that returns the key itself counts as missing and gives the fallback, as does a
        /// missing LocalizationManager.
        /// </summary>
        private static string Loc(string key, string fallback)
        {
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            if (loc == null) return fallback;
            string value = loc.Get(key);
            return value == key ? fallback : value;
        }

        /// <summary>
        /// A null parent or a missing child gives null instead of throwing; only direct children
        /// are searched for a plain name.
        /// </summary>
        private static T FindIn<T>(Transform parent, string childName) where T : Component
        {
            Transform child = parent != null ? parent.Find(childName) : null;
            return child != null ? child.GetComponent<T>() : null;
        }

        /// <summary>
        /// Drops any listeners set in the prefab before adding the pager action; returns null when
        /// the child is missing.
        /// </summary>
        private Button BindPagerButton(Transform row, string childName, Action onClick)
        {
            Button button = FindIn<Button>(row, childName);
            if (button == null) return null;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>
        /// Creates a UI object under the parent without keeping world position, then applies the
        /// anchors, size and position.
        /// </summary>
        private static RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            SetRect(rt, anchorMin, anchorMax, pos, size);
            return rt;
        }

        /// <summary>
        /// Always resets the pivot to the centre, so callers that need another pivot set it
        /// afterwards.
        /// </summary>
        private static void SetRect(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Pins the rect to the top centre with a top pivot, so y is the distance down from the top
        /// edge.
        /// </summary>
        private static void AnchorTop(RectTransform rt, float width, float height, float y)
        {
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>
        /// Texts ignore raycasts so clicks pass through to the row button, and long text is cut
        /// with an ellipsis instead of wrapping.
        /// </summary>
        private TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// A left cell's centre is x + width / 2 + 170 from the left edge: Col_Date gives 0 + 165 +
        /// 170 = 335. A right cell is measured from the right edge: Col_Score gives -20 - 110 =
        /// -130.
        /// </summary>
        private TMP_Text CreateHeaderCell(Transform parent, string objectName, float x, float width, TextAlignmentOptions align, bool rightAligned = false)
        {
            TMP_Text cell = CreateText(objectName, parent, bodyFont, 20f, rowDimColor, align);
            RectTransform rt = cell.rectTransform;
            rt.anchorMin = new Vector2(rightAligned ? 1f : 0f, 0f);
            rt.anchorMax = new Vector2(rightAligned ? 1f : 0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, 0f);
            rt.anchoredPosition = new Vector2(rightAligned ? x - width * 0.5f : x + width * 0.5f + 170f, 0f);
            return cell;
        }

        /// <summary>
        /// Builds a 76 by 52 sprite button whose label is its object name without the "Pager_"
        /// prefix, so "Pager_|&lt;" shows "|&lt;".
        /// </summary>
        private void CreatePagerButton(Transform parent, string objectName, float x, Action onClick)
        {
            var go = new GameObject(objectName, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            SetRect(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(76f, 52f));
            Image img = go.AddComponent<Image>();
            img.sprite = buttonSprite;
            img.type = Image.Type.Sliced;
            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(() => onClick());
            TMP_Text label = CreateText("Text", rt, bodyFont, 24f, rowDimColor, TextAlignmentOptions.Center);
            label.text = objectName.Replace("Pager_", "");
            SetRect(label.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Builds a numeric page field; Integer validation and a five-character limit keep the text
        /// to a short whole number, and it is submitted on end edit.
        /// </summary>
        private TMP_InputField CreatePageInput(Transform parent, float x)
        {
            var go = new GameObject("PageInput", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            SetRect(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(140f, 52f));
            Image img = go.AddComponent<Image>();
            img.sprite = buttonSprite;
            img.type = Image.Type.Sliced;
            RectTransform textArea = CreateRect("Text Area", rt, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-16f, -8f));
            textArea.gameObject.AddComponent<RectMask2D>();
            TMP_Text label = CreateText("Text", textArea, bodyFont, 24f, rowNameColor, TextAlignmentOptions.Center);
            SetRect(label.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            label.raycastTarget = true;
            var input = go.AddComponent<TMP_InputField>();
            input.textViewport = textArea;
            input.textComponent = label;
            input.characterValidation = TMP_InputField.CharacterValidation.Integer;
            input.characterLimit = 5;
            input.onEndEdit.AddListener(HandlePageInputSubmit);
            return input;
        }

        /// <summary>
        /// Moves the button to the bottom centre with a bottom pivot and a 300 by 60 size. The
        /// sprite is applied only when both image and sprite exist, and the label is restyled when
        /// one is found.
        /// </summary>
        private void StyleExistingButton(Button button, Vector2 anchoredPos)
        {
            if (button == null) return;
            RectTransform brt = (RectTransform)button.transform;
            brt.anchorMin = new Vector2(0.5f, 0f);
            brt.anchorMax = new Vector2(0.5f, 0f);
            brt.pivot = new Vector2(0.5f, 0f);
            brt.sizeDelta = new Vector2(300f, 60f);
            brt.anchoredPosition = anchoredPos;

            Image img = button.GetComponent<Image>();
            if (img != null && buttonSprite != null)
            {
                img.sprite = buttonSprite;
                img.type = Image.Type.Sliced;
                img.color = Color.white;
            }
            TMP_Text label = button.GetComponentInChildren<TMP_Text>();
            if (label != null)
            {
                if (bodyFont != null) label.font = bodyFont;
                label.fontSize = 24f;
                label.color = rowDimColor;
            }
        }
    }
}
