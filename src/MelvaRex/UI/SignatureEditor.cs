/*
 * Lets the player compose a high-score signature from typed text, icons, one palette colour, one
 * font and bold/italic flags, and turns it into a markup string. Icons sit in the input field as
 * private-use characters, mapped to sprite names by two dictionaries that PrepareInputSprites
 * fills. BuildRaw wraps the field text in colour, bold, italic, font and sprite tags, and
 * SignatureFormat.Sanitize turns that into the final Signature. The editor UI is either bound from
 * an existing 'SignatureEditor' child by object name or built in code under the same names. The
 * colour, font and style setters end in RefreshPreview, and text changes reach it through
 * HandleNameChanged. Update and LateUpdate handle gamepad caret moves, deletion and a blinking
 * insertion bar while the field is not focused for typing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelvaRex.Controls;
using MelvaRex.Screen;
using MelvaRex.Screen.Screens;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// Editor podpisu na obrazovce High score. Jmeno se pise do TMP_InputField (klavesnice,
    /// ovladac nebo virtualni klavesnice), ikonky se vkladaji jako interni znaky, ktere se
    /// pri ulozeni prevedou na sprite tagy. Barva, font a tucne/kurziva se skladaji do
    /// znacek ve formatu <see cref="SignatureFormat"/>.
    /// </summary>
    public class SignatureEditor : MonoBehaviour
    {
        /// <summary>
        /// fontChoices feeds the font buttons, which are numbered from 1, so _fontIndex 1 selects
        /// array entry 0. BuildRaw writes the chosen asset's name into a font tag.
        /// </summary>
        [Header("Fonty")]
        [Tooltip("Fonty, ze kterych si hrac muze vybrat. MUSI byt zaroven ve slozce 'Resources/Fonts & Materials' A v seznamu SignatureFormat.AllowedFonts, jinak je filtr zahodi. Prazdne = hrac font menit nemuze.")]
        [SerializeField] private TMP_FontAsset[] fontChoices;

        /// <summary>
        /// buttonSprite is the sliced background for every button built in code, for the preview
        /// frame and for the Active overlays.
        /// </summary>
        [Header("Vzhled")]
        [SerializeField] private Sprite buttonSprite;
        /// <summary>
        /// Applied to every label CreateText makes, and used for the caret arrows when
        /// caretArrowFont is unset.
        /// </summary>
        [SerializeField] private TMP_FontAsset bodyFont;

        /// <summary>
        /// iconSets is cloned once by PrepareInputSprites for the input field: the first clone
        /// becomes the field's sprite asset and the other clones its fallbacks. The preview renders
        /// through the first original set.
        /// </summary>
        [Header("Ikonky")]
        [Tooltip("Sady ikonek, ze kterych si hrac vybira (TMP Sprite Assety). Prvni sada je zaroven ta, kterou se podpis vykresluje.")]
        [SerializeField] private TMP_SpriteAsset[] iconSets;
        /// <summary>
        /// Read by IconSetLabel. A missing or empty key, or a key the localization returns
        /// unchanged, falls back to the set's asset name.
        /// </summary>
        [Tooltip("Lokalizacni klice popisku zalozek jednotlivych sad (ve stejnem poradi). Kdyz klic chybi, ukaze se jmeno sady.")]
        [SerializeField] private string[] iconSetLabelKeys = { "signature.set_smileys", "signature.set_icons" };
        /// <summary>
        /// Checked by CurrentIconNames through EndsWithNumber, so when this is on a name whose last
        /// character is a digit is dropped, for example 'icons2_12' but not 'icons2_skull'.
        /// </summary>
        [Tooltip("Pro kazdou sadu (ve stejnem poradi): kdyz je zapnuto, nabidnou se JEN ikonky s poradnym jmenem (napr. 'icons2_skull'), ne ty automaticky ocislovane ('icons2_12') - v listu po automatickem nakrajeni obrazku byva spousta slepenych nesmyslu. U sady, kde jsou vsechny ikonky ocislovane (smajlici), nech vypnute.")]
        [SerializeField] private bool[] iconSetOnlyNamed = { false, true };
        /// <summary>
        /// CurrentIconNames stops after the entry with this name even when that entry is itself
        /// filtered out. A name that is never found means the whole table is listed.
        /// </summary>
        [Tooltip("Pro kazdou sadu (ve stejnem poradi): jmeno POSLEDNI ikonky, ktera se jeste nabidne - vse za ni v sprite assetu se v nabidce neukaze. Prazdne = cela sada.")]
        [SerializeField] private string[] iconSetLastIcon = { "emoticons_27", "icons2_snowflake" };
        /// <summary>
        /// Matched by IsExcluded as case-insensitive substrings, so 'save' hides every sprite whose
        /// name contains it anywhere.
        /// </summary>
        [Tooltip("Jmena ikonek, ktere se v nabidce NEMAJI ukazovat (ovladaci ikonky jako ESC, Enter, diskety, medaile...). Staci cast jmena.")]
        [SerializeField] private string[] excludedIconNames = { "_1st", "_2nd", "_3rd", "ESC", "RMB", "save", "load", "trash", "settings", "sound", "display", "info" };

        /// <summary>
        /// Colour of the counter in its normal state, and the last fallback for the preview's base
        /// colour.
        /// </summary>
        [SerializeField] private Color labelColor = new Color(0.65f, 0.72f, 0.85f, 1f);

        /// <summary>
        /// Swatch i is bound to SetColor(i + 1). The chosen entry becomes a color tag in the
        /// signature and the text colour of the input field; colour index 0 means no colour.
        /// </summary>
        [Tooltip("Barvy, ktere si hrac muze vybrat pro svuj podpis.")]
        [SerializeField] private Color[] palette =
        {
            Color.white,
            new Color(0.82f, 0.88f, 1f),
            new Color(0.40f, 0.75f, 1f),
            new Color(0.55f, 1f, 0.95f),
            new Color(0.65f, 1f, 0.80f),
            new Color(0.45f, 1f, 0.50f),
            new Color(0.80f, 1f, 0.40f),
            new Color(1f, 0.97f, 0.55f),
            new Color(1f, 0.82f, 0.35f),
            new Color(1f, 0.68f, 0.32f),
            new Color(1f, 0.82f, 0.65f),
            new Color(1f, 0.45f, 0.40f),
            new Color(1f, 0.60f, 0.85f),
            new Color(0.80f, 0.55f, 1f),
        };

        /// <summary>
        /// Both dictionaries are filled only by PrepareInputSprites and change together, so each
        /// private-use character maps to exactly one sprite name and back. Until they are filled,
        /// no character counts as an icon.
        /// </summary>
        readonly Dictionary<char, string> _iconNames = new Dictionary<char, string>();   // interni znak -> jmeno sprite
        readonly Dictionary<string, char> _iconCharacters = new Dictionary<string, char>(); // jmeno sprite -> interni znak
        /// <summary>
        /// Clones of iconSets used only by the field's text component, destroyed in OnDestroy. A
        /// non-empty list is what stops PrepareInputSprites from running again.
        /// </summary>
        readonly List<TMP_SpriteAsset> _inputSpriteAssets = new List<TMP_SpriteAsset>();
        /// <summary>
        /// Insertion point in the field text; -1 means at the end (see InsertPosition). It follows
        /// the field while typing and the on-screen keyboard's CaretMoved event, and it is moved by
        /// LB/RB, AddSprite and RemoveLast.
        /// </summary>
        int _lastCaret = -1;
        /// <summary>
        /// IsValid compares NameCharCount against this value. With the default 3, 'A B' plus any
        /// number of icons is still invalid, because it has only 2 letters.
        /// </summary>
        [Tooltip("Minimalni pocet PISMEN jmena (mezery a ikonky se nepocitaji) - kratsi podpis nejde potvrdit.")]
        [SerializeField] private int minNameChars = 3;
        /// <summary>
        /// RefreshPreview lights entry i of the palette and font lists when the matching 1-based
        /// index equals i + 1. For example, _paletteButtons[2] is lit when _colorIndex is 3.
        /// </summary>
        private readonly List<Button> _paletteButtons = new List<Button>();
        private readonly List<Button> _fontButtons = new List<Button>();
        private readonly List<Button> _setTabs = new List<Button>();
        /// <summary>
        /// Holds at most IconsPerPage slots, which RefreshIconsSteps reuses for every page.
        /// </summary>
        private readonly List<Button> _iconButtons = new List<Button>();

        [Header("Kurzor vlozeni v editacnim poli")]
        [SerializeField] private Color caretColor = new Color(1f, 0.82f, 0.35f, 1f);
        /// <summary>
        /// LateUpdate adds both durations into one cycle of at least 0.01 s and shows the bar for
        /// the first caretBlinkOn seconds of each cycle. With the defaults a cycle lasts 1 s and
        /// the bar is visible for 0.6 s of it.
        /// </summary>
        [Tooltip("Jak dlouho je carka videt / schovana (sekundy).")]
        [SerializeField] private float caretBlinkOn = 0.6f;
        [Tooltip("Jak dlouho je carka videt / schovana (sekundy).")]
        [SerializeField] private float caretBlinkOff = 0.4f;

        /// <summary>
        /// Most methods return early when nameInput is null. HandleNameChanged is only subscribed
        /// when it is set, and SyncInputCaret is reached only after a null check.
        /// </summary>
        [Header("Napojeni")]
        [Tooltip("Policko, do ktereho hrac pise sve jmeno. Text i ikonky; interni znaky ikonek se pri ulozeni prevedou na sprite tagy.")]
        [SerializeField] private TMP_InputField nameInput;

        /// <summary>
        /// Also the object BuildUi resizes, and the parent under which the instruction labels and
        /// the delete hint are placed.
        /// </summary>
        [Tooltip("Kam se ma postavit UI editoru. Prazdne = primo pod tenhle objekt.")]
        [SerializeField] private RectTransform uiParent;

        /// <summary>
        /// Only the first two entries get direction arrows from EnsureCaretArrows (left, then
        /// right). Every entry is shown or hidden by RefreshCaretHints.
        /// </summary>
        [Tooltip("Napovedy LB/RB (posun mista vlozeni ikonky) v editacnim poli - ukazuji se jen pri hrani na ovladac.")]
        [SerializeField] private GameObject[] caretHints;

        /// <summary>
        /// Font for the arrows EnsureCaretArrows adds; bodyFont is used when this is unset.
        /// </summary>
        [SerializeField] private TMP_FontAsset caretArrowFont;

        /// <summary>
        /// Grid geometry: column x = (col - 6.5) * 69, so the 14 columns span -448.5 to 448.5
        /// around the grid centre. Row y = -26 - row * 54, which gives -26, -80 and -134 for the
        /// three rows.
        /// </summary>
        private const int IconColumns = 14;
        private const int IconsPerPage = 42;   // 3 radky po 14
        private const float IconColumnSpacing = 69f;
        private const float IconRowSpacing = 54f;

        /// <summary>
        /// Parallel arrays: label i is a child named InstructionNames[i] under the editor's parent,
        /// and RefreshInstructionLabels fills it with the text for InstructionKeys[i]. Both arrays
        /// must keep the same length and order, and CreateInstructionLabels has one row position
        /// for each of the five.
        /// </summary>
        private static readonly string[] InstructionNames = {
            "NameLabel", "PreviewLabel", "AppearanceLabel", "FontStyleLabel", "IconsLabel"
        };
        private static readonly string[] InstructionKeys = {
            "signature.name", "signature.preview", "signature.colour",
            "signature.font_style", "signature.icons"
        };
        /// <summary>
        /// _caretBar and _caretImage are created lazily in LateUpdate under the field's text
        /// component. _caretBlink counts unscaled seconds since the blink was last reset.
        /// </summary>
        private RectTransform _caretBar;
        private Image _caretImage;
        private float _caretBlink;
        /// <summary>
        /// _menuCursor is looked up from the field's parents until one is found. _languageSource is
        /// the localization manager this component is subscribed to, or null when it is not
        /// subscribed.
        /// </summary>
        private MenuCursorController _menuCursor;
        private LocalizationManager _languageSource;

        /// <summary>
        /// Zakladni barva textu nahledu, jak ji nastavuje obrazovka High score.
        /// </summary>
        private Color? _previewDefaultColor;
        /// <summary>
        /// When bound from the scene, the page buttons can come either from the tab row or from the
        /// root.
        /// </summary>
        private Button _pagePrev;
        private Button _pageNext;

        /// <summary>
        /// Captured the first time RefreshInputAppearance runs, before any chosen font replaces it.
        /// </summary>
        private TMP_FontAsset _inputDefaultFont; // puvodni font textove komponenty pole
        /// <summary>
        /// Last value passed to OnValidityChanged. It starts false, so the event first fires when
        /// the name becomes valid and then again on each later change.
        /// </summary>
        private bool _lastValidity;
        private int _colorIndex; // 0 = zadna, jinak index do palette
        private int _fontIndex;  // 0 = zadny, jinak index do fontChoices
        private bool _bold;
        private bool _italic;
        /// <summary>
        /// _iconSet is a 0-based index into iconSets, unlike the 1-based colour and font indices.
        /// _iconPage is 0-based and goes back to 0 whenever the set changes.
        /// </summary>
        private int _iconSet;
        private int _iconPage;
        /// <summary>
        /// _root is the 'SignatureEditor' object. The instruction labels and the delete hint live
        /// under its parent, not under it.
        /// </summary>
        private RectTransform _root;
        private TMP_Text _preview;
        private TMP_Text _counter;
        private Button _boldButton;
        private Button _italicButton;

        /// <summary>
        /// 1-based place the new score would take, computed by SetPreviewScore.
        /// </summary>
        private int _previewRank = 1;
        /// <summary>
        /// Set by PrepareStartupUi after a complete bind; Awake skips building only when this is
        /// already true.
        /// </summary>
        private bool _startupPrepared;

        /// <summary>Podpis je validni, kdyz ma dost PISMEN - mezery a ikonky se nepocitaji.</summary>
        public bool IsValid => NameCharCount() >= minNameChars;

        /// <summary>Kazda zmena validity podpisu - HighScoreScreen si podle toho zhasne potvrzovaci tlacitko.</summary>
        public event Action<bool> OnValidityChanged;

        /// <summary>
        /// Counts the characters that are neither whitespace nor a known icon character, reading
        /// the raw field text rather than the sanitized signature. Example: 'Al ex' plus two icons
        /// gives 4.
        /// </summary>
        int NameCharCount()
        {
            string raw = nameInput != null ? nameInput.text : "";
            int count = 0;
            foreach (char c in raw)
            {
                if (char.IsWhiteSpace(c)) continue;
                if (_iconNames.ContainsKey(c)) continue;
                count++;
            }
            return count;
        }

        /// <summary>Finalni zapisovany podpis (jiz v <see cref="SignatureFormat"/> formatu).</summary>
        public string Signature => SignatureFormat.Sanitize(BuildRaw());

        /// <summary>
        /// Runs BuildUi (bind or build) and then Clear, which resets the style and ends in
        /// RefreshPreview.
        /// </summary>
        void Awake()
        {
            if (_startupPrepared) return;
            BuildUi();
            Clear();
        }

        /// <summary>
        /// Coroutine form of binding that yields after each bound button and each icon slot, so the
        /// work can spread over several frames. It stops at once, leaving _startupPrepared false,
        /// when no 'SignatureEditor' child exists.
        /// </summary>
        internal System.Collections.IEnumerator PrepareStartupUi()
        {
            RectTransform existing = (uiParent != null ? uiParent : (RectTransform)transform).Find("SignatureEditor") as RectTransform;
            if (existing == null) yield break;

            var steps = BindExistingUiSteps(existing);
            while (steps.MoveNext()) yield return steps.Current;
            Clear();
            // The flag is set only after the bind and Clear have both finished, so Awake still
            // builds if this coroutine never got this far.
            _startupPrepared = true;
            yield return null;
        }

        /// <summary>Vsechno zpatky na prazdno (pri kazdem otevreni obrazovky).</summary>
        public void Clear()
        {
            // Resetting _lastCaret to -1 puts the insertion point back at the end. The icon set
            // and page are not reset here.
            _lastCaret = -1;
            _caretBlink = 0f;
            _colorIndex = 0;
            _fontIndex = 0;
            _bold = false;
            _italic = false;
            // SetTextWithoutNotify keeps HandleNameChanged from running; the RefreshPreview call
            // below updates the look and validity instead.
            if (nameInput != null) nameInput.SetTextWithoutNotify("");
            RefreshPreview();
        }

        void Update()
        {
            // Subscribes lazily when the localization singleton appears after OnEnable ran without
            // it.
            if (_languageSource == null && Singleton<LocalizationManager>.Instance != null)
            {
                _languageSource = Singleton<LocalizationManager>.Instance;
                _languageSource.OnLanguageChanged += RefreshSetLabels;
                RefreshSetLabels();
            }

            if (nameInput == null) return;

            // ---- misto vlozeni: pri psani ho urcuje pole nebo virtualni klavesnice ----
            bool editing = nameInput.isFocused || OnScreenKeyboard.IsEditing(nameInput);
            // While the field or the on-screen keyboard is editing, the insertion point follows
            // the caret they report, clamped to the text length.
            if (editing) _lastCaret = Mathf.Clamp(OnScreenKeyboard.CaretFor(nameInput), 0, nameInput.text.Length);
            if (!editing && !OnScreenKeyboard.IsOpen)
            {
                // LB/RB posouvaji misto vlozeni, MenuDelete maze znak pred nim - jen kdyz neni otevreny dialog.
                if (Singleton<DialogManager>.Instance == null || !Singleton<DialogManager>.Instance.IsAnyDialogActive())
                {
                    // A non-zero tab-switch delta in the modal context is passed to
                    // MoveInsertCaret as the signed step.
                    int skok = KeyBinds.TabSwitchDelta(KeyBinds.InputContext.Modal);
                    if (skok != 0) MoveInsertCaret(skok);

                    // WasPressedOrRepeated also fires on key repeat, so holding the delete action
                    // keeps removing characters before the insertion point.
                    if (KeyBinds.WasPressedOrRepeated(InputActionId.MenuDelete, KeyBinds.InputContext.Modal)) RemoveLast();
                }
            }
            // Runs every frame so the hints follow a switch between gamepad and other input.
            RefreshCaretHints();
        }

        void RefreshCaretHints()
        {
            // Hints show only in play mode with the gamepad scheme active. SetActive is called
            // only when a hint's state differs.
            bool show = Application.isPlaying && KeyBinds.ActiveScheme == InputScheme.Gamepad;
            if (caretHints == null) return;
            foreach (GameObject hint in caretHints)
                if (hint != null && hint.activeSelf != show) hint.SetActive(show);
        }

        internal TMP_FontAsset CaretArrowFont => caretArrowFont;

        /// <summary>LB/RB: posune misto vlozeni o znak; pisi se tam, kde to stalo naposledy.</summary>
        void MoveInsertCaret(int delta)
        {
            // Example: on a 5-character text with _lastCaret at -1, the start is 5. A delta of -1
            // moves to 4; a delta of +1 clamps to 5 and returns without a click.
            int length = nameInput.text.Length;
            int current = InsertPosition();
            int target = Mathf.Clamp(current + delta, 0, length);
            if (target == current) return;
            _lastCaret = target;
            // The field's own caret and selection collapse onto the new point so typing continues
            // there. Resetting _caretBlink shows the bar at once.
            nameInput.stringPosition = target;
            nameInput.selectionStringAnchorPosition = target;
            nameInput.selectionStringFocusPosition = target;
            _caretBlink = 0f;
            PlayClick();
        }

        /// <summary>
        /// Vlastni blikajici carka v miste vlozeni - jen kdyz je na poli kurzor menu, pole neni
        /// fokusovane k psani, neni otevrena virtualni klavesnice ani dialog.
        /// </summary>
        void LateUpdate()
        {
            if (nameInput == null || nameInput.textComponent == null) return;
            // The bar object is created once. DontSave keeps it out of saved scenes, raycasts are
            // off so it never blocks clicks, and ignoreLayout stops a layout group on the text
            // from moving it.
            if (_caretBar == null)
            {
                GameObject caret = new GameObject("InsertCaret", new[] { typeof(RectTransform), typeof(Image), typeof(LayoutElement) });
                caret.hideFlags = HideFlags.DontSave;
                _caretBar = (RectTransform)caret.transform;
                _caretBar.SetParent(nameInput.textComponent.rectTransform, false);
                _caretImage = caret.GetComponent<Image>();
                _caretImage.raycastTarget = false;
                caret.GetComponent<LayoutElement>().ignoreLayout = true;
            }

            if (_menuCursor == null) _menuCursor = nameInput.GetComponentInParent<MenuCursorController>();
            // The bar blinks only while the menu cursor is on this field and accepts input, with
            // no on-screen keyboard or dialog open; otherwise the blink timer stays at 0.
            bool ownsCursor = _menuCursor != null && _menuCursor.isActiveAndEnabled
                && _menuCursor.inputEnabled && _menuCursor.CurrentControl == nameInput
                && !OnScreenKeyboard.IsOpen
                && (Singleton<DialogManager>.Instance == null || !Singleton<DialogManager>.Instance.IsAnyDialogActive());
            if (!ownsCursor) _caretBlink = 0f;
            else _caretBlink += Time.unscaledDeltaTime;

            // Example with the defaults: the cycle is 1.0 s. At _caretBlink 2.3 the remainder 0.3
            // is below 0.6, so the bar is visible; at 2.7 it is hidden.
            float cycle = Mathf.Max(0.01f, caretBlinkOn + caretBlinkOff);
            // While the field is focused or the on-screen keyboard is editing it, the field's own
            // caret is used, so the custom bar hides.
            bool visible = ownsCursor && !nameInput.isFocused && !OnScreenKeyboard.IsEditing(nameInput)
                && _caretBlink % cycle < caretBlinkOn;
            _caretImage.color = caretColor;
            _caretImage.enabled = visible;
            if (visible) PlaceCaretBar();
        }

        /// <summary>Postavi carku na misto vlozeni ve vysce prvniho radku textu.</summary>
        void PlaceCaretBar()
        {
            TMP_Text text = nameInput.textComponent;
            TMP_TextInfo info = text.textInfo;
            float fontSize = text.fontSize;
            float x, top, bottom;
            int at = InsertPosition();
            int count = info != null ? info.characterCount : 0;
            if (count == 0)
            {
                // kdyz je pole prazdne, textInfo nic nema
                Rect rect = text.rectTransform.rect;
                // On an empty field, x follows the text alignment (left edge, right edge, or
                // centre for any other alignment). The bar is one font size tall around the rect's
                // vertical centre.
                x = text.horizontalAlignment == HorizontalAlignmentOptions.Left ? rect.xMin
                    : text.horizontalAlignment == HorizontalAlignmentOptions.Right ? rect.xMax
                    : rect.center.x;
                top = rect.center.y + fontSize * 0.5f;
                bottom = rect.center.y - fontSize * 0.5f;
            }
            else
            {
                at = Mathf.Clamp(at, 0, count);
                x = at == 0 ? info.characterInfo[0].origin : info.characterInfo[at - 1].xAdvance;
                TMP_LineInfo line = info.lineInfo[0];
                top = line.ascender;
                bottom = line.descender;
            }
            // ~11 % velikosti pisma na sirku, nejmene 3 body
            float width = Mathf.Max(3f, fontSize * 0.11f);
            // Centre anchors and pivot make localPosition the bar's centre inside the text rect.
            // Example: at font size 20 the width is max(3, 2.2) = 3, and the height is never below
            // 4.
            _caretBar.anchorMin = _caretBar.anchorMax = _caretBar.pivot = new Vector2(0.5f, 0.5f);
            _caretBar.sizeDelta = new Vector2(width, Mathf.Max(4f, top - bottom));
            _caretBar.localPosition = new Vector3(x, (top + bottom) * 0.5f, 0f);
        }

        /// <summary>Kde se nove znaky pisou: kam stala posledni zmena, jinak na konec.</summary>
        int InsertPosition()
        {
            int length = nameInput != null ? nameInput.text.Length : 0;
            // Example: _lastCaret 7 on a 5-character text gives 5, and -1 gives the length.
            return _lastCaret >= 0 ? Mathf.Clamp(_lastCaret, 0, length) : length;
        }

        // ==================================================== format podpisu

        string BuildRaw()
        {
            // Wraps the whole name in optional color, b and i tags, and puts a font tag around
            // each run of plain text between icons; each icon becomes a sprite name tag. Example
            // with colour 3, bold, font 1 named F and the text 'Ab', icon s, 'c':
            // <color=#hex><b><font="F">Ab</font><sprite name="s"><font="F">c</font></b></color>.
            // Plain runs go through SignatureFormat.Literal, and callers pass the result to
            // Sanitize.
            string text = nameInput != null ? nameInput.text : "";
            var sb = new StringBuilder();

            // barva a styl obaluji cely podpis
            if (_colorIndex > 0 && _colorIndex <= palette.Length)
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(palette[_colorIndex - 1])).Append(">");
            if (_bold) sb.Append("<b>");
            if (_italic) sb.Append("<i>");

            // vybrany font obaluje jen useky textu, ikonky mezi nimi jsou sprite tagy
            bool useFont = _fontIndex > 0 && fontChoices != null && _fontIndex <= fontChoices.Length
                && fontChoices[_fontIndex - 1] != null;
            // With no valid font choice both strings are empty, so text runs are appended without
            // a font tag.
            string fontOpen = useFont ? "<font=\"" + fontChoices[_fontIndex - 1].name + "\">" : "";
            string fontClose = useFont ? "</font>" : "";

            int runStart = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (!_iconNames.TryGetValue(text[i], out string spriteName)) continue;
                // A run is flushed only when it is non-empty, so adjacent icons produce no empty
                // font tags.
                if (i > runStart) sb.Append(fontOpen).Append(SignatureFormat.Literal(text.Substring(runStart, i - runStart))).Append(fontClose);
                sb.Append("<sprite name=\"").Append(spriteName).Append("\">");
                runStart = i + 1;
            }
            if (runStart < text.Length) sb.Append(fontOpen).Append(SignatureFormat.Literal(text.Substring(runStart))).Append(fontClose);

            // Closing tags mirror the opening order, innermost first.
            if (_italic) sb.Append("</i>");
            if (_bold) sb.Append("</b>");
            if (_colorIndex > 0 && _colorIndex <= palette.Length) sb.Append("</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Counts the icon characters in the given text; AddSprite uses it to enforce
        /// SignatureFormat.MaxSprites.
        /// </summary>
        int SpriteCount(string text)
        {
            int count = 0;
            foreach (char c in text)
                if (_iconNames.ContainsKey(c)) count++;
            return count;
        }

        /// <summary>
        /// Called by an icon button. It first makes sure the character tables exist, so the name
        /// maps even if no earlier refresh filled them. Nothing is inserted when the name has no
        /// character, the icon limit is reached, or the text is already at MaxVisibleChars.
        /// </summary>
        void AddSprite(string spriteName)
        {
            PrepareInputSprites();
            if (nameInput == null || !_iconCharacters.TryGetValue(spriteName, out char value)) return;
            if (SpriteCount(nameInput.text) >= SignatureFormat.MaxSprites || nameInput.text.Length >= SignatureFormat.MaxVisibleChars) return;
            int at = InsertPosition();
            _lastCaret = at + 1; // dalsi znak navazuje za nove vlozenym
            // Assigning text (not SetTextWithoutNotify) fires onValueChanged, so HandleNameChanged
            // re-checks the limits and refreshes the preview. _lastCaret was set first so that the
            // point lands after the new icon.
            nameInput.text = nameInput.text.Insert(at, value.ToString());
            SyncInputCaret();
            PlayClick();
        }

        /// <summary>
        /// Deletes the character just before the insertion point; this is the last character only
        /// when the point is at the end. It does nothing at position 0. Example: 'abc' with the
        /// point at 2 becomes 'ac' with the point at 1.
        /// </summary>
        void RemoveLast()
        {
            int at = InsertPosition();
            if (nameInput == null || at <= 0) return;
            _lastCaret = at - 1;
            nameInput.text = nameInput.text.Remove(at - 1, 1);
            SyncInputCaret();
            PlayClick();
        }

        /// <summary>
        /// Copies InsertPosition into the field's caret and collapses the selection anchor and
        /// focus onto it, so the next typed character goes to the same place.
        /// </summary>
        void SyncInputCaret()
        {
            nameInput.stringPosition = InsertPosition();
            nameInput.selectionStringAnchorPosition = nameInput.stringPosition;
            nameInput.selectionStringFocusPosition = nameInput.stringPosition;
            _caretBlink = 0f;
        }

        /// <summary>
        /// Runs once in play mode. It clones every icon set and gives each sprite a character from
        /// the Unicode Private Use Area, starting at U+E000, recording the pair in both
        /// dictionaries. A sprite name already mapped from an earlier set is skipped, and no
        /// characters are assigned past U+F8FF. Each clone keeps the source's sheet, material and
        /// glyphs but holds only the remapped characters, so the field draws those characters as
        /// icons.
        /// </summary>
        void PrepareInputSprites()
        {
            if (!Application.isPlaying || _inputSpriteAssets.Count > 0 || nameInput == null
                || nameInput.textComponent == null || iconSets == null) return;

            uint nextValue = 0xE000;
            foreach (TMP_SpriteAsset source in iconSets)
            {
                if (source == null) continue;
                TMP_SpriteAsset clone = Instantiate(source);
                clone.name = source.name + " (signature input)";
                clone.hideFlags = HideFlags.DontSave;
                clone.spriteSheet = source.spriteSheet;
                clone.material = source.material;
                // The copied character table is emptied and the fallbacks reset, so the clone
                // holds only the characters added below.
                clone.spriteCharacterTable.Clear();
                clone.fallbackSpriteAssets = new List<TMP_SpriteAsset>();

                foreach (TMP_SpriteCharacter sprite in source.spriteCharacterTable)
                {
                    if (_iconCharacters.ContainsKey(sprite.name) || nextValue > 0xF8FF) continue;
                    char value = (char)nextValue++;
                    _iconCharacters.Add(sprite.name, value);
                    _iconNames.Add(value, sprite.name);
                    // The glyph object is reused from the source and only the character value
                    // changes; name and scale are kept so lookups by name still work.
                    clone.spriteCharacterTable.Add(new TMP_SpriteCharacter(value, clone, (TMP_SpriteGlyph)sprite.glyph)
                    {
                        name = sprite.name,
                        scale = sprite.scale,
                    });
                }

                // Rebuilds the asset's lookup tables so the characters just added can be found.
                clone.UpdateLookupTables();
                _inputSpriteAssets.Add(clone);
            }

            if (_inputSpriteAssets.Count == 0) return;
            // Clone 0 falls back to every later clone, so an icon from any set renders through the
            // single sprite asset given to the field. Example with two sets: clone 0 gets a
            // fallback list holding clone 1.
            _inputSpriteAssets[0].fallbackSpriteAssets = new List<TMP_SpriteAsset>(_inputSpriteAssets.GetRange(1, _inputSpriteAssets.Count - 1));
            nameInput.textComponent.spriteAsset = _inputSpriteAssets[0];
            // pole bere napsany text doslova, znacky se v nem neinterpretuji
            nameInput.richText = false;
        }

        /// <summary>
        /// Makes the field look like the signature. The font is the chosen one, else the preview's
        /// font, else the field's original font, and a null choice leaves the current font. Bold
        /// and italic become the font style, and the text colour is the palette colour or white.
        /// RefreshPreview calls this first on every refresh.
        /// </summary>
        void RefreshInputAppearance()
        {
            if (nameInput == null || nameInput.textComponent == null) return;
            PrepareInputSprites();
            TMP_Text text = nameInput.textComponent;
            if (_inputDefaultFont == null) _inputDefaultFont = text.font;
            TMP_FontAsset desiredFont = _fontIndex > 0 && fontChoices != null && _fontIndex <= fontChoices.Length
                ? fontChoices[_fontIndex - 1] : (_preview != null ? _preview.font : _inputDefaultFont);
            if (desiredFont != null && text.font != desiredFont) text.font = desiredFont;
            text.fontStyle = (_bold ? FontStyles.Bold : FontStyles.Normal)
                | (_italic ? FontStyles.Italic : FontStyles.Normal);
            text.color = _colorIndex > 0 && _colorIndex <= palette.Length ? palette[_colorIndex - 1] : Color.white;
        }

        /// <summary>
        /// Destroys only the runtime clones; the original iconSets assets are left as they are.
        /// </summary>
        void OnDestroy()
        {
            foreach (TMP_SpriteAsset asset in _inputSpriteAssets)
                if (asset != null) Destroy(asset);
        }

        // ==================================================== UI

        void SetColor(int index)
        {
            _colorIndex = _colorIndex == index ? 0 : index; // opetovny klik na stejnou barvu ji zrusi
            PlayClick();
            RefreshPreview();
        }

        /// <summary>
        /// Same toggle rule as SetColor: selecting the current font again sets _fontIndex to 0 and
        /// drops the font tag.
        /// </summary>
        void SetFont(int index)
        {
            _fontIndex = _fontIndex == index ? 0 : index;
            PlayClick();
            RefreshPreview();
        }

        /// <summary>
        /// Each toggle flips its flag and rebuilds the preview, which also shows or hides the
        /// button's Active overlay.
        /// </summary>
        void ToggleBold() { _bold = !_bold; PlayClick(); RefreshPreview(); }
        void ToggleItalic() { _italic = !_italic; PlayClick(); RefreshPreview(); }

        /// <summary>
        /// Switching sets returns to page 0. Clicking the tab of the current set does nothing and
        /// plays no sound.
        /// </summary>
        void SetIconSet(int index)
        {
            if (_iconSet == index) return;
            _iconSet = index;
            _iconPage = 0;
            PlayClick();
            RefreshIcons();
        }

        /// <summary>
        /// Clamps to the existing pages: with 2 pages, page 1 plus 1 stays 1. The click sound plays
        /// even when the page does not change.
        /// </summary>
        void MovePage(int delta)
        {
            int pages = IconPageCount();
            _iconPage = Mathf.Clamp(_iconPage + delta, 0, Mathf.Max(0, pages - 1));
            PlayClick();
            RefreshIcons();
        }

        /// <summary>
        /// Central update after a change: field appearance, the sanitized signature into the
        /// preview through ForDisplay, the counter, the validity event, then the highlight
        /// overlays.
        /// </summary>
        void RefreshPreview()
        {
            RefreshInputAppearance();
            string signature = SignatureFormat.Sanitize(BuildRaw());

            if (_preview != null)
            {
                _preview.text = SignatureFormat.ForDisplay(signature, _preview.font);
                _preview.color = PreviewDefaultColor();
            }

            bool valid = IsValid;
            if (_counter != null)
            {
                // The counter shows the visible length of the sanitized signature against
                // MaxVisibleChars. It turns light red at the limit or while the name is too short.
                int shown = SignatureFormat.VisibleLength(signature);
                _counter.text = shown + " / " + SignatureFormat.MaxVisibleChars;
                _counter.color = shown >= SignatureFormat.MaxVisibleChars || !valid ? new Color(1f, 0.5f, 0.5f, 1f) : labelColor;
            }

            // OnValidityChanged fires only when validity changes, not on every refresh.
            if (valid != _lastValidity)
            {
                _lastValidity = valid;
                OnValidityChanged?.Invoke(valid);
            }

            // aktivni varianty zvyrazni
            for (int i = 0; i < _paletteButtons.Count; i++) MarkActive(_paletteButtons[i], _colorIndex == i + 1);
            for (int i = 0; i < _fontButtons.Count; i++) MarkActive(_fontButtons[i], _fontIndex == i + 1);
            MarkActive(_boldButton, _bold);
            MarkActive(_italicButton, _italic);
        }

        /// <summary>
        /// The highlight is the child named 'Active' that CreateButton adds. Scene buttons without
        /// that child, and null buttons, are left unchanged.
        /// </summary>
        static void MarkActive(Button button, bool active)
        {
            if (button == null) return;
            Transform overlay = button.transform.Find("Active");
            if (overlay != null) overlay.gameObject.SetActive(active);
        }

        /// <summary>
        /// Skipped without sound when no UiSfx instance exists.
        /// </summary>
        static void PlayClick()
        {
            if (Singleton<UiSfx>.Instance != null) Singleton<UiSfx>.Instance.PlayClick();
        }

        // ==================================================== stavba UI

        void BuildUi()
        {
            // An existing 'SignatureEditor' child is only bound, not rebuilt. The object names
            // used below must match the ones BindExistingUiSteps looks up.
            RectTransform parent = uiParent != null ? uiParent : (RectTransform)transform;
            RectTransform existing = parent.Find("SignatureEditor") as RectTransform;
            if (existing != null)
            {
                BindExistingUi(existing);
                return;
            }

            // Fallback v kodu: kdyz ve scene neni pripravene UI, postavi se tady.
            parent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 1040f);
            parent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 1000f);

            // The root is 1000 x 900, anchored and pivoted at the top centre of a parent resized
            // to 1040 x 1000, so the y offsets below are measured down from the top edge.
            _root = CreateRect("SignatureEditor", parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(1000f, 900f));
            _root.pivot = new Vector2(0.5f, 1f);

            // ---- nahled --------------------------------------------------
            RectTransform preview = CreateRect("PreviewBox", _root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -302f), new Vector2(960f, 82f));
            preview.pivot = new Vector2(0.5f, 1f);
            // Obdelnik nahledu: stejny styl jako tlacitka, poloprusvitny
            Image previewFrame = preview.gameObject.AddComponent<Image>();
            previewFrame.sprite = buttonSprite;
            previewFrame.type = Image.Type.Sliced;
            previewFrame.color = new Color(1f, 1f, 1f, 0.35f);

            _preview = CreateText("Preview", preview, 34f, Color.white, TextAlignmentOptions.Center);
            // Stretched over the box with -36 width, which leaves 18 units on each side.
            // ConfigurePreviewText then replaces CreateText's size and ellipsis with its own
            // settings.
            SetRect(_preview.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-36f, 0f));
            ConfigurePreviewText();
            _preview.richText = true; // spritove znaky + barvy z formatu
            // The preview resolves sprite tags through the first original set, not through the
            // input clones.
            if (iconSets != null && iconSets.Length > 0) _preview.spriteAsset = iconSets[0];

            _counter = CreateText("Counter", _root, 18f, labelColor, TextAlignmentOptions.Right);
            // The counter sits 44 units left of and 122 below the root's top-right corner.
            SetRect(_counter.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-44f, -122f), new Vector2(52f, 32f));

            // ---- barevne volby --------------------------------------------
            RectTransform styleRow = CreateRect("StyleRow", _root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -430f), new Vector2(960f, 46f));
            styleRow.pivot = new Vector2(0.5f, 1f);

            _paletteButtons.Clear();
            for (int i = 0; i < palette.Length; i++)
            {
                // Swatch x = -448 + i * 52, so 14 colours span -448 to 228. Each lambda captures
                // its own 1-based index copy, not the loop variable.
                int index = i + 1;
                Button swatch = CreateButton("Color" + index, styleRow, new Vector2(-448f + i * 52f, 0f), new Vector2(44f, 42f), () => SetColor(index));
                Image fill = CreateRect("Fill", swatch.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26f, 24f)).gameObject.AddComponent<Image>();
                fill.color = palette[i];
                fill.raycastTarget = false;
                _paletteButtons.Add(swatch);
            }

            // Bold and Italic are created in the style row and moved into FontRow below, which is
            // where BindExistingUiSteps looks for them.
            _boldButton = CreateButton("Bold", styleRow, new Vector2(380f, 0f), new Vector2(60f, 42f), ToggleBold);
            SetButtonLabel(_boldButton, "B", FontStyles.Bold);
            _italicButton = CreateButton("Italic", styleRow, new Vector2(448f, 0f), new Vector2(60f, 42f), ToggleItalic);
            SetButtonLabel(_italicButton, "I", FontStyles.Italic);

            // ---- fonty ------------------------------------------------------
            RectTransform fontRow = CreateRect("FontRow", _root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -526f), new Vector2(960f, 44f));
            fontRow.pivot = new Vector2(0.5f, 1f);
            _boldButton.transform.SetParent(fontRow, false);
            _italicButton.transform.SetParent(fontRow, false);

            _fontButtons.Clear();
            int fontCount = fontChoices != null ? fontChoices.Length : 0;
            for (int i = 0; i < fontCount; i++)
            {
                // Font buttons start at x -420 and step by 120; each shows 'Aa' in its own font.
                int index = i + 1;
                Button fontButton = CreateButton("Font" + index, fontRow, new Vector2(-420f + i * 120f, 0f), new Vector2(100f, 40f), () => SetFont(index));
                SetButtonLabel(fontButton, "Aa", FontStyles.Normal, fontChoices[i]);
                _fontButtons.Add(fontButton);
            }

            // ---- sady ikonek ------------------------------------------------
            RectTransform tabRow = CreateRect("IconTabs", _root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -638f), new Vector2(960f, 42f));
            tabRow.pivot = new Vector2(0.5f, 1f);
            _setTabs.Clear();
            int setCount = iconSets != null ? iconSets.Length : 0;
            for (int index = 0; index < setCount; index++)
            {
                // Tabs sit at x = -320 + index * 320, so two sets land at -320 and 0. 'set' is a
                // per-iteration copy for the lambda.
                int set = index;
                Button tab = CreateButton("Set" + index, tabRow, new Vector2(-320f + index * 320f, 0f), new Vector2(300f, 48f), () => SetIconSet(set));
                SetButtonLabel(tab, IconSetLabel(index), FontStyles.Normal);
                _setTabs.Add(tab);
            }

            // Page buttons are children of the root at y -896, 76 units apart; the loop below
            // anchors them to the root's top centre.
            _pagePrev = CreateButton("PagePrev", _root, new Vector2(-38f, -896f), new Vector2(52f, 38f), () => MovePage(-1));
            SetButtonLabel(_pagePrev, "<", FontStyles.Normal);
            _pageNext = CreateButton("PageNext", _root, new Vector2(38f, -896f), new Vector2(52f, 38f), () => MovePage(1));
            SetButtonLabel(_pageNext, ">", FontStyles.Normal);
            foreach (Button b in new Button[] { _pagePrev, _pageNext })
                ((RectTransform)b.transform).anchorMin = ((RectTransform)b.transform).anchorMax = new Vector2(0.5f, 1f);

            // navody k jednotlivym castem editoru
            CreateInstructionLabels(parent);
            // EnsureCaretArrows needs the page buttons, so it must run after they exist.
            EnsureCaretArrows();

            // ---- mrizka ikonek ----------------------------------------------
            RectTransform grid = CreateRect("IconGrid", _root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -706f), new Vector2(960f, 160f));
            grid.pivot = new Vector2(0.5f, 1f);
            _iconButtons.Clear();
            // Slots are created without a click action; RefreshIconsSteps binds each one to its
            // icon name on every refresh.
            for (int i = 0; i < IconsPerPage; i++)
            {
                int col = i % IconColumns;
                int row = i / IconColumns;
                Button icon = CreateButton("Icon" + i, grid, new Vector2((col - (IconColumns - 1) / 2f) * IconColumnSpacing, -26f - row * IconRowSpacing), new Vector2(52f, 50f), null);
                ((RectTransform)icon.transform).anchorMin = ((RectTransform)icon.transform).anchorMax = new Vector2(0.5f, 1f);
                Image img = CreateRect("Icon", icon.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
                img.preserveAspect = true;
                img.useSpriteMesh = true;
                img.raycastTarget = false;
                _iconButtons.Add(icon);
            }

            // Fills the new slots for the current set and page and ends in RefreshPreview.
            RefreshIcons();
        }

        /// <summary>
        /// Places the five gold instruction labels on the editor's parent, anchored top-left at x
        /// 40 with the y values in rowY; RefreshInstructionLabels sets their text later. If the
        /// 'UI/InputHintLabel' resource exists, it also adds a delete hint near the top-right that
        /// shows the MenuDelete glyph and uses the 'keyboard.delete' key.
        /// </summary>
        void CreateInstructionLabels(RectTransform parent)
        {
            float[] rowY = { -122f, -276f, -400f, -498f, -606f };
            for (int i = 0; i < InstructionNames.Length; i++)
            {
                RectTransform rt = CreateText(InstructionNames[i], parent, 22f, GameColors.Gold, TextAlignmentOptions.Left).rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(40f, rowY[i]);
                rt.sizeDelta = new Vector2(760f, 32f);
            }
            GameObject hint = Resources.Load<GameObject>("UI/InputHintLabel");
            if (hint == null) return;
            RectTransform delete = (RectTransform)UnityEngine.Object.Instantiate(hint, parent, false).transform;
            delete.name = "DeleteHint";
            SetRect(delete, Vector2.one, Vector2.one, new Vector2(-180f, -250f), new Vector2(280f, 40f));
            // Reversing the layout order swaps where the glyph and the label sit. The lookups
            // below expect 'Glyph' and 'Label' children carrying these components.
            delete.GetComponent<HorizontalLayoutGroup>().reverseArrangement = true;
            delete.Find("Glyph").GetComponent<InputHint>().SetAction(InputActionId.MenuDelete);
            LayoutElement glyphLayout = delete.Find("Glyph").GetComponent<LayoutElement>();
            glyphLayout.minWidth = glyphLayout.minHeight = glyphLayout.preferredHeight = glyphLayout.preferredWidth = 65f;
            TMP_Text deleteLabel = delete.Find("Label").GetComponent<TMP_Text>();
            deleteLabel.alignment = TextAlignmentOptions.Right;
            deleteLabel.GetComponent<LocalizedText>().key = "keyboard.delete";
        }

        /// <summary>
        /// Adds a large arrow to each of the first two caret hints: a left arrow 100 units right of
        /// the first hint's centre, and a right arrow 100 units left of the second. A hint that
        /// already has a 'DirectionArrow' is skipped, so repeated calls add nothing, and a hint is
        /// also skipped while its matching page button is missing.
        /// </summary>
        void EnsureCaretArrows()
        {
            if (caretHints == null) return;
            for (int side = 0; side < caretHints.Length && side < 2; side++)
            {
                GameObject hint = caretHints[side];
                if (hint == null || hint.transform.Find("DirectionArrow") != null) continue;
                Button owner = side == 0 ? _pagePrev : _pageNext;
                if (owner == null) continue;

                TextMeshProUGUI arrow = CreateRect(
                    "DirectionArrow", hint.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(side == 0 ? 100f : -100f, 0f), new Vector2(65f, 50f)).gameObject.AddComponent<TextMeshProUGUI>();
                arrow.font = caretArrowFont != null ? caretArrowFont : bodyFont;
                arrow.text = side == 0 ? "◄" : "►";
                arrow.fontSize = 60f;
                arrow.alignment = TextAlignmentOptions.Center;
                arrow.color = new Color(0.55f, 0.8f, 1f);
                arrow.raycastTarget = false;
            }
        }

        /// <summary>
        /// Looks the labels up under _root.parent, where CreateInstructionLabels put them, and
        /// fills in localized text. It does nothing before the root exists or when there is no
        /// localization manager.
        /// </summary>
        void RefreshInstructionLabels()
        {
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            if (_root == null || loc == null) return;

            for (int i = 0; i < InstructionNames.Length; i++)
            {
                TMP_Text label = FindIn<TMP_Text>(_root.parent, InstructionNames[i]);
                if (label != null) label.text = loc.Get(InstructionKeys[i]);
            }
            TMP_Text deleteLabel = FindIn<TMP_Text>(_root.parent.Find("DeleteHint"), "Label");
            if (deleteLabel != null) deleteLabel.text = loc.Get("keyboard.delete");
        }

        /// <summary>
        /// HighScoreScreen vola pri otevreni obrazovky: spocita poradi noveho skore
        /// v lokalni tabulce a nastavi nahled jako radek tabulky na tom miste.
        /// </summary>
        public void SetPreviewScore(int totalScore, HighScoreManager.Board board)
        {
            // Rank starts at 1 and rises once for each non-placeholder local entry that scores at
            // least the new total, so ties put the new score below them. Example: local scores
            // 900, 500, 500 and a new 500 give rank 4.
            _previewRank = 1;
            var highScores = Singleton<HighScoreManager>.Instance;
            if (highScores != null)
            {
                foreach (HighScoreManager.Entry e in highScores.GetLocal(board))
                {
                    if (!HighScoreManager.IsPlaceholder(e) && e.totalScore >= totalScore) _previewRank++;
                }
            }

            var screens = Singleton<ScreenManager>.Instance;
            var previewScreen = screens != null ? screens.GetScreen<HiScoreScreen>() : null;
            // The high-score screen styles the preview like its row at that rank and returns a
            // base colour, which replaces any cached value.
            if (previewScreen != null && _preview != null)
                _previewDefaultColor = previewScreen.ConfigureSignaturePreview(_preview, _previewRank);
            // Instruction labels are refreshed here because this runs when the screen opens.
            RefreshInstructionLabels();

            RefreshPreview();
        }

        /// <summary>
        /// Fixed 42-point text with no wrap and overflow allowed, so a long signature runs past the
        /// box instead of ending in an ellipsis. Applied in both the build and bind paths.
        /// </summary>
        void ConfigurePreviewText()
        {
            if (_preview == null) return;
            _preview.alignment = TextAlignmentOptions.Center;
            _preview.enableAutoSizing = false;
            _preview.fontSize = 42f;
            _preview.textWrappingMode = TextWrappingModes.NoWrap;
            _preview.overflowMode = TextOverflowModes.Overflow;
            _preview.margin = new Vector4(4f, 0f, 4f, 0f);
        }

        /// <summary>Napoji se na scenove UI (jmena GameObjectu jako v BuildUi).</summary>
        void BindExistingUi(RectTransform root)
        {
            // Drains the step coroutine in one call, so binding finishes immediately.
            var enumerator = BindExistingUiSteps(root);
            while (enumerator.MoveNext()) { }
        }

        /// <summary>
        /// Finds each part by the names BuildUi uses, rewires its clicks through Bind, and yields
        /// after each swatch, font button and tab. Missing children are skipped, so the lists hold
        /// only the buttons actually found. It ends by running the icon refresh steps and yielding
        /// with them.
        /// </summary>
        System.Collections.IEnumerator BindExistingUiSteps(RectTransform root)
        {
            _root = root;
            Transform previewBox = root.Find("PreviewBox");
            _preview = FindIn<TMP_Text>(previewBox, "Preview");
            _counter = FindIn<TMP_Text>(root, "Counter");
            ConfigurePreviewText();
            // Sets a sprite asset only when the scene preview has none.
            if (_preview != null && iconSets != null && iconSets.Length > 0 && _preview.spriteAsset == null) _preview.spriteAsset = iconSets[0];

            Transform styleRow = root.Find("StyleRow");
            _paletteButtons.Clear();
            for (int index = 0; index < palette.Length; index++)
            {
                int value = index + 1;
                Button swatch = FindIn<Button>(styleRow, "Color" + value);
                if (swatch == null) continue;
                Bind(swatch, () => SetColor(value));
                _paletteButtons.Add(swatch);
                yield return null;
            }

            _boldButton = FindIn<Button>(root.Find("FontRow"), "Bold");
            Bind(_boldButton, ToggleBold);
            _italicButton = FindIn<Button>(root.Find("FontRow"), "Italic");
            Bind(_italicButton, ToggleItalic);

            Transform fontRow = root.Find("FontRow");
            _fontButtons.Clear();
            int fontCount = fontChoices != null ? fontChoices.Length : 0;
            for (int index = 0; index < fontCount; index++)
            {
                int value = index + 1;
                Button button = FindIn<Button>(fontRow, "Font" + value);
                if (button == null) continue;
                Bind(button, () => SetFont(value));
                _fontButtons.Add(button);
                yield return null;
            }

            Transform tabRow = root.Find("IconTabs");
            _setTabs.Clear();
            int setCount = iconSets != null ? iconSets.Length : 0;
            for (int index = 0; index < setCount; index++)
            {
                int set = index;
                Button tab = FindIn<Button>(tabRow, "Set" + index);
                if (tab == null) continue;
                Bind(tab, () => SetIconSet(set));
                _setTabs.Add(tab);
                yield return null;
            }
            // The page buttons may sit either in the tab row or directly under the root.
            _pagePrev = FindIn<Button>(tabRow, "PagePrev") ?? FindIn<Button>(root, "PagePrev");
            _pageNext = FindIn<Button>(tabRow, "PageNext") ?? FindIn<Button>(root, "PageNext");
            Bind(_pagePrev, () => MovePage(-1));
            Bind(_pageNext, () => MovePage(1));
            EnsureCaretArrows();

            Transform grid = root.Find("IconGrid");
            _iconButtons.Clear();
            if (grid != null)
            {
                // Only slots named 'Icon0' to 'Icon41' are collected.
                for (int i = 0; i < IconsPerPage; i++)
                {
                    Button icon = FindIn<Button>(grid, "Icon" + i);
                    if (icon != null) _iconButtons.Add(icon);
                }
            }
            var refresh = RefreshIconsSteps();
            while (refresh.MoveNext()) yield return refresh.Current;
        }

        /// <summary>
        /// Subscribes to language changes and to the virtual keyboard's caret events, and attaches
        /// HandleNameChanged after first removing it, so re-enabling never adds a second listener.
        /// OnDisable undoes each of these.
        /// </summary>
        void OnEnable()
        {
            RefreshCaretHints();
            _languageSource = Singleton<LocalizationManager>.Instance;
            if (_languageSource != null) _languageSource.OnLanguageChanged += RefreshSetLabels;
            RefreshSetLabels();
            OnScreenKeyboard.CaretMoved += HandleVirtualCaret;
            if (nameInput != null)
            {
                // nejvic 16 znaku vcetne ikonek; pocet ikonek se hlida zvlast
                nameInput.characterLimit = SignatureFormat.MaxVisibleChars;
                nameInput.onValueChanged.RemoveListener(HandleNameChanged);
                nameInput.onValueChanged.AddListener(HandleNameChanged);
            }
            RefreshPreview();
        }

        void OnDisable()
        {
            if (_languageSource != null) _languageSource.OnLanguageChanged -= RefreshSetLabels;
            _languageSource = null;
            OnScreenKeyboard.CaretMoved -= HandleVirtualCaret;
            if (nameInput != null) nameInput.onValueChanged.RemoveListener(HandleNameChanged);
        }

        /// <summary>
        /// Events for other input fields are ignored. The position is stored unclamped;
        /// InsertPosition clamps it when it is read.
        /// </summary>
        void HandleVirtualCaret(TMP_InputField field, int position)
        {
            if (field == nameInput) _lastCaret = position;
        }

        /// <summary>
        /// Po kazde zmene textu: nejvic 4 ikonky, nejvic 16 znaku a zadne cizi znaky
        /// z rezervovaneho rozsahu ikonek.
        /// </summary>
        void HandleNameChanged(string value)
        {
            // Rebuilds the text, keeping known icon characters only up to MaxSprites, dropping any
            // other private-use character, and stopping at MaxVisibleChars. Example: with the
            // limit at 4, a fifth icon is dropped but later letters stay. The field is rewritten
            // without notify, and only when something changed, so this handler never calls itself.
            int kept = 0;
            var sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                if (_iconNames.ContainsKey(c))
                {
                    if (++kept > SignatureFormat.MaxSprites) continue;
                }
                else if (c >= 0xE000 && c <= 0xF8FF)
                {
                    // znak z rozsahu ikonek, ktery neni nase ikonka
                    continue;
                }
                // The length is checked after filtering, so dropped characters do not use up the
                // limit.
                if (sb.Length >= SignatureFormat.MaxVisibleChars) break;
                sb.Append(c);
            }
            if (sb.ToString() != value) nameInput.SetTextWithoutNotify(sb.ToString());
            RefreshPreview();
        }

        /// <summary>
        /// Label for a tab: the localized text for the set's key, or the set's asset name ('?'
        /// without a set). The name is used when the key is missing or empty, when Get returns the
        /// key itself, or when there is no localization manager.
        /// </summary>
        string IconSetLabel(int index)
        {
            string fallback = iconSets != null && index < iconSets.Length && iconSets[index] != null ? iconSets[index].name : "?";
            if (iconSetLabelKeys == null || index >= iconSetLabelKeys.Length) return fallback;
            string key = iconSetLabelKeys[index];
            if (string.IsNullOrEmpty(key)) return fallback;
            LocalizationManager loc = Singleton<LocalizationManager>.Instance;
            if (loc == null) return fallback;
            string translated = loc.Get(key);
            return translated != key ? translated : fallback;
        }

        /// <summary>
        /// Handler for OnLanguageChanged, also called by RefreshIconsSteps. It rewrites the
        /// instruction labels and the first text component found in each tab.
        /// </summary>
        void RefreshSetLabels()
        {
            RefreshInstructionLabels();
            for (int i = 0; i < _setTabs.Count; i++)
            {
                TMP_Text label = _setTabs[i].GetComponentInChildren<TMP_Text>();
                if (label != null) label.text = IconSetLabel(i);
            }
        }

        // ==================================================== sady a strankovani

        List<string> CurrentIconNames()
        {
            // Walks the current set's character table in order, skipping excluded names and, when
            // onlyNamed is on, names ending in a digit. It stops after the entry named in
            // iconSetLastIcon, and returns an empty list when the set index is out of range or the
            // set is null.
            var names = new List<string>();
            if (iconSets == null || _iconSet >= iconSets.Length || iconSets[_iconSet] == null) return names;
            bool onlyNamed = iconSetOnlyNamed != null && _iconSet < iconSetOnlyNamed.Length && iconSetOnlyNamed[_iconSet];
            string last = iconSetLastIcon != null && _iconSet < iconSetLastIcon.Length ? iconSetLastIcon[_iconSet] : null;
            foreach (TMP_SpriteCharacter sprite in iconSets[_iconSet].spriteCharacterTable)
            {
                // isLast is worked out before the filter, so the cut-off still applies when the
                // last entry is filtered out.
                bool isLast = !string.IsNullOrEmpty(last) && sprite.name == last;
                if (!IsExcluded(sprite.name) && !(onlyNamed && EndsWithNumber(sprite.name))) names.Add(sprite.name);
                if (isLast) break;
            }
            return names;
        }

        /// <summary>Automaticky ocislovane sprity (jmeno konci cislici); prazdne jmeno se bere stejne.</summary>
        static bool EndsWithNumber(string spriteName)
        {
            // Example: 'emoticons_27' ends in a digit and counts as numbered; 'icons2_snowflake'
            // does not.
            if (string.IsNullOrEmpty(spriteName)) return true;
            return char.IsDigit(spriteName[spriteName.Length - 1]);
        }

        /// <summary>
        /// Any non-empty entry found anywhere in the name excludes it, ignoring case; for example
        /// 'ESC' also matches a name containing 'esc'.
        /// </summary>
        bool IsExcluded(string spriteName)
        {
            if (excludedIconNames == null) return false;
            foreach (string part in excludedIconNames)
                if (!string.IsNullOrEmpty(part) && spriteName.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Zakladni barva nahledu: kdyz ji jeste nenastavil SetPreviewScore, vezme se
        /// tlumena barva jmen z obrazovky High score, jinak labelColor.
        /// </summary>
        Color PreviewDefaultColor()
        {
            // The object search includes inactive objects, and its result is cached, so it runs at
            // most once unless SetPreviewScore has already set a value.
            if (_previewDefaultColor.HasValue) return _previewDefaultColor.Value;
            var screen = UnityEngine.Object.FindAnyObjectByType<HiScoreScreen>(FindObjectsInactive.Include);
            _previewDefaultColor = screen != null ? screen.DimNameColor : labelColor;
            return _previewDefaultColor.Value;
        }

        /// <summary>
        /// Always at least one page, even for an empty set. Example: 43 names give ceil(43 / 42) =
        /// 2 pages, 42 names give 1, and 0 names give 1.
        /// </summary>
        int IconPageCount()
        {
            int count = CurrentIconNames().Count;
            return Mathf.Max(1, Mathf.CeilToInt(count / (float)IconsPerPage));
        }

        /// <summary>
        /// Runs the icon refresh steps to completion in one call.
        /// </summary>
        void RefreshIcons()
        {
            var enumerator = RefreshIconsSteps();
            while (enumerator.MoveNext()) { }
        }

        /// <summary>
        /// Fills the slots with the current page's names: slot i shows name page * 42 + i, unused
        /// slots are hidden, and each used slot is rebound to insert its name. It then marks the
        /// active tab, shows the page buttons only when there are several pages and enables each
        /// one by position, and finally refreshes the labels and the preview.
        /// </summary>
        System.Collections.IEnumerator RefreshIconsSteps()
        {
            List<string> names = CurrentIconNames();
            TMP_SpriteAsset set = iconSets != null && _iconSet < iconSets.Length ? iconSets[_iconSet] : null;
            int first = _iconPage * IconsPerPage;

            for (int i = 0; i < _iconButtons.Count; i++)
            {
                Button button = _iconButtons[i];
                int at = first + i;
                bool used = at < names.Count;
                button.gameObject.SetActive(used);
                if (!used) continue;

                string spriteName = names[at];
                Image image = FindIn<Image>(button.transform, "Icon");
                if (image != null)
                {
                    image.sprite = SpriteFromSet(set, spriteName);
                    image.useSpriteMesh = true;
                }
                // spriteName is a per-iteration local, so each button captures its own name.
                Bind(button, () => AddSprite(spriteName));
                yield return null;
            }

            for (int i = 0; i < _setTabs.Count; i++) MarkActive(_setTabs[i], i == _iconSet);

            int pages = IconPageCount();
            if (_pagePrev != null)
            {
                _pagePrev.gameObject.SetActive(pages > 1);
                _pagePrev.interactable = _iconPage > 0;
            }
            if (_pageNext != null)
            {
                _pageNext.gameObject.SetActive(pages > 1);
                // Example: with 3 pages on page 0, Next is enabled and Prev is disabled.
                _pageNext.interactable = _iconPage < pages - 1;
            }
            RefreshSetLabels();
            RefreshPreview();
        }

        /// <summary>Sprite podle jmena: nejdriv z tabulky glyfu, jinak pres znak a jeho glyf index.</summary>
        Sprite SpriteFromSet(TMP_SpriteAsset set, string spriteName)
        {
            // A null set or no match gives null. The second pass checks that glyphIndex lies
            // inside the glyph table before indexing it.
            if (set == null) return null;
            foreach (TMP_SpriteGlyph glyph in set.spriteGlyphTable)
                if (glyph.sprite != null && glyph.sprite.name == spriteName) return glyph.sprite;
            foreach (TMP_SpriteCharacter character in set.spriteCharacterTable)
                if (character.name == spriteName && character.glyphIndex < (uint)set.spriteGlyphTable.Count)
                    return set.spriteGlyphTable[(int)character.glyphIndex].sprite;
            return null;
        }

        /// <summary>
        /// Removes every listener first, so rebinding a slot on each refresh replaces its action
        /// instead of adding one. A null action leaves the button with no listener.
        /// </summary>
        static void Bind(Button button, Action action)
        {
            if (button == null) return;
            button.onClick.RemoveAllListeners();
            if (action != null) button.onClick.AddListener(() => action());
        }

        /// <summary>
        /// Direct-child lookup by name through Transform.Find; a null parent or a missing child
        /// gives null.
        /// </summary>
        static T FindIn<T>(Transform parent, string childName) where T : Component
        {
            Transform child = parent != null ? parent.Find(childName) : null;
            return child != null ? child.GetComponent<T>() : null;
        }

        /// <summary>
        /// Parents with worldPositionStays false, so the layout values are applied as local values.
        /// </summary>
        static RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            SetRect(rt, anchorMin, anchorMax, pos, size);
            return rt;
        }

        /// <summary>
        /// Always resets the pivot to the centre; callers that need another pivot set it
        /// afterwards, as BuildUi does for its rows.
        /// </summary>
        static void SetRect(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Labels ignore raycasts so they never block the buttons they sit on; the text stays on
        /// one line and ends in an ellipsis when it overflows.
        /// </summary>
        TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            if (bodyFont != null) text.font = bodyFont;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// Builds a sliced-sprite button plus a hidden green 'Active' frame for MarkActive to
        /// toggle. The frame stretches over the button with sizeDelta 8, so it extends 4 units past
        /// each edge.
        /// </summary>
        Button CreateButton(string name, Transform parent, Vector2 pos, Vector2 size, Action onClick)
        {
            RectTransform rt = CreateRect(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, size);
            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = buttonSprite;
            image.type = Image.Type.Sliced;

            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null) button.onClick.AddListener(() => onClick());

            // Aktivni volba = zeleny ohranicek (skryty, dokud neni volba aktivni)
            RectTransform border = CreateRect("Active", rt, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(8f, 8f));
            Image borderImage = border.gameObject.AddComponent<Image>();
            borderImage.sprite = buttonSprite;
            borderImage.type = Image.Type.Sliced;
            borderImage.color = new Color(0.35f, 1f, 0.45f, 0.55f);
            borderImage.raycastTarget = false;
            border.SetAsFirstSibling(); // aby nezakryl text
            border.gameObject.SetActive(false);
            return button;
        }

        /// <summary>Popisek tlacitka roztazeny pres cele tlacitko.</summary>
        void SetButtonLabel(Button button, string label, FontStyles style, TMP_FontAsset font = null)
        {
            // The label fills the whole button with zero offsets. An explicit font overrides
            // bodyFont, which the font buttons use to show each font.
            if (button == null) return;
            TMP_Text text = CreateText("Text", button.transform, 22f, Color.white, TextAlignmentOptions.Center);
            text.text = label;
            text.fontStyle = style;
            if (font != null) text.font = font;
            SetRect(text.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        }
    }
}
