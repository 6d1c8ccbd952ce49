/*
 * Shows one of the two local high-score tables at a time, filling fixed text rows from
 * HighScoreManager.GetLocal. Tab buttons and the tab-switch keys change the board and call
 * Refresh; Init and language changes also call it. Refresh rewrites the page label, the tab
 * styling and every row. Names in the top ranks take rankColors; lower ranks and empty rows take
 * the dim colour. The _leaving flag allows only one back transition and blocks tab-key switching
 * while leaving.
 */
using System;
using MelvaRex.Controls;
using MelvaRex.UI;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens
{
    /// <summary>
    /// Lokalni tabulky nejlepsich souctu: zalozka Story a Never Ending (prepina se klavesami
    /// zalozek nebo kliknutim), kazda o HighScoreManager.TableSize radcich. Zpet vraci hlavni menu.
    /// </summary>
    public class HiScoreScreen : BaseScreen
    {
        [SerializeField] private Button backButton;
        [SerializeField] private Button storyTabButton;
        [SerializeField] private Button neverEndingTabButton;
        [SerializeField] private TMP_Text pageText;

        [Tooltip("Radky tabulky od prvniho: poradi, podpis a soucet.")]
        [SerializeField] private TMP_Text[] rankTexts;
        /// <summary>
        /// The row count comes from nameTexts; rankTexts and scoreTexts may be shorter and are
        /// bounds-checked per row.
        /// </summary>
        [SerializeField] private TMP_Text[] nameTexts;
        [SerializeField] private TMP_Text[] scoreTexts;

        [Header("Vzhled radku")]
        [Tooltip("Barva podpisu na prvnich mistech (1., 2., 3.); dalsi radky maji tlumenou barvu.")]
        [SerializeField] private Color[] rankColors = { new Color(1f, 0.82f, 0.35f), new Color(0.85f, 0.88f, 0.95f), new Color(0.9f, 0.6f, 0.35f) };
        [SerializeField] private Color dimNameColor = new Color(0.65f, 0.72f, 0.85f, 1f);
        [SerializeField] private float nameFontSize = 42f;

        /// <summary>
        /// Init does not reset this, so the screen reopens on the last viewed tab.
        /// </summary>
        private HighScoreManager.Board _board = HighScoreManager.Board.Story;
        /// <summary>
        /// Set by HandleBack and cleared by Init when the screen is shown again.
        /// </summary>
        private bool _leaving;

        public override Type type => Type.HISCORE;

        /// <summary>Tlumena barva jmen (radky pod prvnimi misty).</summary>
        public Color DimNameColor => dimNameColor;

        public void Awake()
        {
            // Listeners are added only once, in Awake, not on every Show.
            if (backButton != null) backButton.onClick.AddListener(HandleBack);
            if (storyTabButton != null) storyTabButton.onClick.AddListener(() => ShowBoard(HighScoreManager.Board.Story));
            if (neverEndingTabButton != null) neverEndingTabButton.onClick.AddListener(() => ShowBoard(HighScoreManager.Board.NeverEnding));
        }

        public override void Init(Action completed)
        {
            _leaving = false;
            Refresh();
            // Rows are filled synchronously before the transition is told to continue.
            completed();
        }

        /// <summary>
        /// Nahled podpisu (SignatureEditor) vypada jako radek tabulky na danem miste: stejna
        /// velikost a barva. Vraci tu barvu.
        /// </summary>
        public Color? ConfigureSignaturePreview(TMP_Text preview, int rank)
        {
            // A missing preview changes nothing and returns null.
            if (preview == null) return null;
            Color color = NameColor(rank);
            preview.fontSize = nameFontSize;
            preview.color = color;
            return color;
        }

        /// <summary>
        /// Ranks outside 1..rankColors.Length get the dim colour; with three colours, rank 4 is
        /// dim.
        /// </summary>
        private Color NameColor(int rank) =>
            rankColors != null && rank >= 1 && rank <= rankColors.Length ? rankColors[rank - 1] : dimNameColor;

        protected override void Update()
        {
            base.Update();
            int delta = KeyBinds.TabSwitchDelta();
            // Only the sign of the delta being non-zero matters.
            if (delta != 0 && !_leaving)
            {
                // Jen dve zalozky: kazdy krok prepne na tu druhou.
                ShowBoard(_board == HighScoreManager.Board.Story ? HighScoreManager.Board.NeverEnding : HighScoreManager.Board.Story);
            }
        }

        private void ShowBoard(HighScoreManager.Board board)
        {
            // The click plays only on a real change; choosing the active tab just refreshes.
            if (_board != board && UiSfx.Instance != null) UiSfx.Instance.PlayClick();
            _board = board;
            Refresh();
        }

        private void Refresh()
        {
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            HighScoreManager scores = Singleton<HighScoreManager>.Instance;
            // Nothing is drawn until both singletons exist.
            if (loc == null || scores == null) return;

            if (pageText != null)
            {
                string tab = loc.Get(_board == HighScoreManager.Board.Story ? "hiscore.tab_story" : "hiscore.tab_neverending");
                // The page number is the enum position plus one: Story is 1 and NeverEnding is 2,
                // out of a fixed total of 2.
                pageText.text = tab + "  " + ((int)_board + 1) + " " + loc.Get("hiscore.page_of", ("total", "2"));
            }
            MarkTab(storyTabButton, _board == HighScoreManager.Board.Story);
            MarkTab(neverEndingTabButton, _board == HighScoreManager.Board.NeverEnding);

            var entries = scores.GetLocal(_board);
            int rows = nameTexts != null ? nameTexts.Length : 0;
            for (int i = 0; i < rows; i++)
            {
                // Rows past the returned list get null, which IsPlaceholder treats as empty.
                HighScoreManager.Entry entry = i < entries.Count ? entries[i] : null;
                bool empty = HighScoreManager.IsPlaceholder(entry);
                // The rank number is shown on empty rows too.
                if (rankTexts != null && i < rankTexts.Length && rankTexts[i] != null) rankTexts[i].text = (i + 1) + ".";
                TMP_Text name = nameTexts[i];
                if (name != null)
                {
                    name.text = empty ? loc.Get("common.empty") : SignatureFormat.ForDisplay(entry.signature, name.font);
                    // Empty rows stay dim even in the top places.
                    name.color = empty ? dimNameColor : NameColor(i + 1);
                }
                if (scoreTexts != null && i < scoreTexts.Length && scoreTexts[i] != null) scoreTexts[i].text = empty ? "" : entry.totalScore.ToString();
            }
        }

        private static void MarkTab(Button tab, bool active)
        {
            if (tab == null) return;
            TMP_Text label = tab.GetComponentInChildren<TMP_Text>();
            // The active tab is bold and underlined; the other goes back to normal.
            if (label != null) label.fontStyle = active ? FontStyles.Bold | FontStyles.Underline : FontStyles.Normal;
        }

        protected override void RefreshLocalizedTexts()
        {
            Refresh();
        }

        private void HandleBack()
        {
            if (_leaving) return;
            // Jen jeden prechod, i kdyz hrac zmackne Zpet vickrat behem prolinani.
            _leaving = true;
            Singleton<ScreenManager>.Instance.SwitchScreen(Type.MAIN_MENU, ScreenManager.TransitionType.FADE);
        }

        protected override void HandleBackButton()
        {
            // The keyboard and mouse back route through HandleBack, so the same single-transition
            // guard applies.
            HandleBack();
        }
    }
}
