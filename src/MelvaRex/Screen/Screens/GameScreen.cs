/*
 * Runs the play screen around a NumberMatrixGame. Init resets the HUD, board and overlays through
 * Clear. A frame later FinishInit subscribes to game events and adds the HUD entrance, then either
 * a replay start or a new story game, to the intro action group. Each new game passes through
 * NewGameVisualAndDialogueRoutine, an optional opponent dialogue and GameIntroSequenceBody, which
 * is the only step that sets the flow to Playing. These steps share _screenFlow and the
 * _introGeneration counter, and bumping the counter stops any older intro at its next check.
 * Around that loop it runs the pause menu, move history, teleport bonus levels, score count-ups
 * and hi-score signing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using MelvaRex.Stats;
using MelvaRex.Screen;
using MelvaRex.Replay;
using MelvaRex.Controls;
using MelvaRex.Sound;
using MelvaRex.UI;
using MelvaRex.UI.Dialog;
using MelvaRex.Utils;
using MelvaRex.Utils.Actions;
using MelvaRex.Utils.Actions.Impl;
using MelvaRex.Utils.Debug;
using TMPro;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens
{
    /// <summary>
    /// Obrazovka pro samotné hraní.
    /// </summary>
    public class GameScreen : BaseScreen
    {
        /// <summary>
        /// Wired to HandleBack in Awake. RefreshBackButtonHintVisibility shows or hides its
        /// GameObject from BackButtonDoesSomething every frame, so it appears only while pressing
        /// Back has an effect.
        /// </summary>
        [SerializeField] private Button backButton;
        /// <summary>
        /// The game this screen presents. SubscribeGameEvents attaches the per-game handlers and
        /// Unsubscribe removes them. The total-score and board-transition handlers are attached
        /// once in Awake and removed in OnDestroy. Nearly every member checks this for null before
        /// using it.
        /// </summary>
        [SerializeField] private NumberMatrixGame numberMatrixGame;
        /// <summary>
        /// When nothing is assigned, Awake adds a ReplayPlayer to this object, so FinishInit can
        /// hand a pending replay to it without checking.
        /// </summary>
        [SerializeField] private ReplayPlayer replayPlayer;
        [SerializeField] private AudioSource opponentMusic;

        /// <summary>
        /// Whether dialogueModalRoot is active serves as the "dialogue open" state. Update forwards
        /// the confirm key only then, and HandleBackButton ignores Back then. HideDialogue reads it
        /// to tell whether an intro dialogue just closed, and the auto-advance loop runs while it
        /// stays active.
        /// </summary>
        [Header("Dialogova bublina")]
        [Tooltip("Cely modalni koren (backdrop + bublina) - BLOKUJE kliky na desku pod nim, dokud je aktivni.")]
        [SerializeField] private GameObject dialogueModalRoot;
        /// <summary>
        /// Enters from 600 units below the rest position captured in Awake and leaves the same way;
        /// it is put back at rest as the dialogue closes.
        /// </summary>
        [SerializeField] private GameObject dialogueBubble;
        [SerializeField] private Image dialoguePortrait;
        [SerializeField] private TextMeshProUGUI dialogueNameText;
        [SerializeField] private TextMeshProUGUI dialogueBodyText;
        /// <summary>
        /// This button and dialogueBackdropButton both call HandleDialogueInput, which drops clicks
        /// during replays.
        /// </summary>
        [SerializeField] private Button dialogueBubbleButton;
        /// <summary>
        /// Its rest position is captured in Awake. PressKeyShowAndBounceRoutine bobs it vertically
        /// around that position, and ShowNextDialogueMessage snaps it back before each message.
        /// </summary>
        [SerializeField] private RectTransform pressKeyIcon;
        [Tooltip("Cely backdrop (i mimo bublinu) - kliknuti kdekoliv na modal dialog odmackne, presne jako klik na bublinu samotnou.")]
        [SerializeField] private Button dialogueBackdropButton;
        /// <summary>
        /// Fades from its current alpha to 1 when a dialogue opens and to 0 when it closes, over
        /// dialogueBackdropFadeDuration of game time.
        /// </summary>
        [SerializeField] private CanvasGroup dialogueBackdropFade;

        /// <summary>
        /// Shared by the score ticks and the dialogue click; HandleDialogueClick stops it before
        /// playing the click.
        /// </summary>
        [SerializeField] private AudioSource sfxAudioSource;

        [Header("Uvodni sekvence pred zacatkem hry")]
        [SerializeField] private RectTransform letsPlayBanner;


        [Header("Mini-chat (hodnota pod kurzorem) + blikajici skore")]
        [Tooltip("Nahore uprostred - misto/vedle textu tahu ukazuje hodnotu bunky, na ktere prave stoji hracuv kurzor.")]
        [SerializeField] private GameObject miniChatText;
        [SerializeField] private TextMeshProUGUI miniChatTitleText;
        [SerializeField] private TextMeshProUGUI miniChatBodyText;
        [SerializeField] private Image miniChatIcon;
        /// <summary>
        /// Set once ApplyMiniChatPulse has recorded the body text's starting scale, so later pulses
        /// scale relative to it.
        /// </summary>
        private bool _miniChatBodyRestCaptured;
        /// <summary>
        /// Accumulated angle in radians fed to Mathf.Sin; it advances only while a positive value
        /// is pulsing.
        /// </summary>
        private float _miniChatPulsePhase;
        /// <summary>
        /// miniChatPulseMaxAmount is the peak extra scale for a value equal to
        /// numberMatrixGame.maxValue, and smaller values scale it down proportionally. With 0.06, a
        /// value at half the maximum swells the text by at most 3 %.
        /// </summary>
        [Header("Mini-chat - pulzovani")]
        [Tooltip("O kolik se text nejvys zvetsi u nejvyssi hodnoty levelu (0.06 = o 6 %, stejne jako se nadechuje bomba). 0 = pulzovani vypnute.")]
        [SerializeField, Range(0f, 0.5f)]
        private float miniChatPulseMaxAmount = 0.06f;
        /// <summary>
        /// Phase speed for a strength near zero. The actual speed is lerped between this and
        /// miniChatPulseMaxSpeed by the same strength that sets the amplitude.
        /// </summary>
        [Tooltip("Rychlost pulzu u nejmensiho kladneho zisku (stejna jednotka jako nadechovani bomby, ta ma 2.2).")]
        [SerializeField]
        private float miniChatPulseMinSpeed = 2.2f;
        /// <summary>
        /// Phase speed at strength 1. With 2.2 and 5, a value at half of maxValue pulses at 3.6
        /// radians per second of game time.
        /// </summary>
        [Tooltip("Rychlost pulzu u nejvyssi hodnoty levelu.")]
        [SerializeField]
        private float miniChatPulseMaxSpeed = 5f;
        /// <summary>
        /// Starts as one, but the first ApplyMiniChatPulse call overwrites it with the real scale.
        /// </summary>
        private Vector3 _miniChatBodyRestScale = Vector3.one;

        [Tooltip("Herni kurzor (na desce) - schova se behem dialogove faze, at nerusi.")]
        [SerializeField] private GameObject gameCursor;
        /// <summary>
        /// Length of the linear alpha fade applied to the cursor and both axis arrows at the end of
        /// the intro.
        /// </summary>
        [SerializeField] private float gameplayRevealFadeDuration = 0.35f;
        [Tooltip("Sipky ukazujici hracuv hraci axis (horizontalni/vertikalni) - v barve hrace, na OBOU koncich prislusneho radku/sloupce, sledujici kurzor.")]
        [SerializeField] private RectTransform axisArrowStart;
        [SerializeField] private RectTransform axisArrowEnd;

        [Header("Final/Total skore v HUD")]
        [Tooltip("NOVY, samostatny HUD text pro CELKOVY soucet pres vsechny levely v tomto Story behu - NEZAVISLE na PlayerScoreText (ktery zustava per-level skore aktualni hry).")]
        [SerializeField] private GameObject finalScoreText;
        [SerializeField] private TextMeshProUGUI finalScoreValueText;
        [Tooltip("HUD kontejner pro lokalni hi-score (TOP1 zaznam) - aktualizuje se soucasne s finalScoreText, kdyz novy soucet prekona dosavadni rekord.")]
        [SerializeField] private GameObject hiScoreScoreText;
        [SerializeField] private TextMeshProUGUI hiScoreValueText;
        /// <summary>
        /// Applied to both axis arrow images on every refresh, overriding the tint they had.
        /// </summary>
        [SerializeField] private Color playerColor = new Color(1f, 0.82f, 0.349f, 1f);
        /// <summary>
        /// The HUD fly-in and fly-out run in game time. The dialogue slide duration is used for
        /// both the bubble's entrance and its exit.
        /// </summary>
        [SerializeField] private float screenEntranceHudFlyDuration = 0.5f;
        [SerializeField] private float screenEntranceDialogSlideDuration = 0.4f;
        /// <summary>
        /// axisArrowBounceSpeed is the angular speed fed to Mathf.Sin, and axisArrowBounceDistance
        /// is the full travel. With 8, the arrows move between 0 and 8 units toward the board.
        /// </summary>
        [SerializeField] private float axisArrowBounceSpeed = 5f;
        [SerializeField] private float axisArrowBounceDistance = 8f;
        /// <summary>
        /// How long the "+N" blink text stays visible after the player's score count-up has
        /// finished.
        /// </summary>
        [SerializeField] private float scoreBlinkDuration = 1f;

        /// <summary>
        /// Awake captures the rest positions of these groups. The entrance and exit routines move
        /// them one screen width outward (left for the player, right for the CPU) and back.
        /// </summary>
        [Header("Vstupni animace obrazovky (pozadi -> HUD -> dialog)")]
        [SerializeField] private RectTransform playerHudGroup;
        [SerializeField] private RectTransform cpuHudGroup;

        [Tooltip("Prvky konce hry (vyhra/prohra/remiza text a obrazky) - musi se schovat pri KAZDEM Init(), jinak zustavaji viset z predchozi hry.")]
        [SerializeField] private GameObject gameOverText;
        [SerializeField] private GameObject messageWin;
        [SerializeField] private GameObject messageLose;
        [SerializeField] private GameObject messageDraw;
        [SerializeField] private GameObject pressAnyKeyText;
        [SerializeField] private GameObject gameOverRevealLine;
        /// <summary>
        /// Deactivated on Init; nothing in this class switches it back on.
        /// </summary>
        [Tooltip("Tlacitko primo na NumberMatrixGame - reaguje primo na klik VOLANIM NewGame(), coz OBCHAZI cely gamePaused/entrance flow! Musi byt schovane behem intra i aktivni hry, jinak nahodny klik restartuje celou hru uprostred animace.")]
        [SerializeField] private GameObject newGameButton;
        [Tooltip("Text skore - resetuje se na 0 HNED pri Init(), aby nebylo videt stary zbytek z predchozi hry pred tim, nez NewGame() poradne nastavi realne skore.")]
        [SerializeField] private TextMeshProUGUI playerScoreText;
        [SerializeField] private TextMeshProUGUI cpuScoreText;
        /// <summary>
        /// Gate for RefreshAxisArrow: while it is false, the arrows keep the active state they were
        /// last given. Init, spins, dialogues and game end clear it, and only the end of
        /// GameIntroSequenceBody sets it.
        /// </summary>
        private bool _axisArrowActive;
        /// <summary>
        /// Shows the signed change of the player's last move, such as "+5" or "-3". It is activated
        /// for the count-up and hidden scoreBlinkDuration after it ends.
        /// </summary>
        [SerializeField] private TextMeshProUGUI playerScoreBlinkText;

        [Header("Presypaci hodiny (kdo prave tahne)")]
        [SerializeField] private GameObject playerHourglass;
        [SerializeField] private GameObject cpuHourglass;

        [Header("Portret CPU v HUD (mimo dialogovou bublinu)")]
        [SerializeField] private Image cpuHudPortrait;
        [Header("Vizual CPU protivnika")]
        [SerializeField] private Color defaultBackgroundColor = new Color(0.1f, 0.16f, 0.28f, 1f);

        /// <summary>
        /// Timings for the dialogue backdrop fade, the board's grow-in, and the banner's hold and
        /// slides. letsPlayFadeDuration is the length of each slide; no alpha fade uses it.
        /// </summary>
        [SerializeField] private float dialogueBackdropFadeDuration = 0.3f;
        [SerializeField] private float boardFadeInDuration = 0.5f;
        [SerializeField] private float letsPlayHoldDuration = 1.2f;
        [SerializeField] private float letsPlayFadeDuration = 0.4f;
        [Tooltip("Jak dlouho po zobrazeni zpravy pockat, nez se zacne ukazovat/animovat PressKey ikona (signal 'muzes kliknout dal').")]
        [SerializeField] private float pressKeyShowDelay = 0.6f;
        [Tooltip("Rychlost houpani PressKey ikony - VYSTAVENO v Inspectoru, dej si klidne vyssi cislo pro rychlejsi houpani.")]
        [SerializeField] private float pressKeyBounceSpeed = 6f;
        [SerializeField] private float pressKeyBounceDistance = 10f;
        /// <summary>
        /// Remaining non-empty parts of the current dialogue. ShowDialogue refills it and
        /// ShowNextDialogueMessage takes one part per message. The dialogue closes when a click
        /// arrives with the queue empty and the text fully shown.
        /// </summary>
        private readonly Queue<string> _dialogueQueue = new Queue<string>();

        [Header("Psaci stroj (typewriter) efekt textu")]
        [Tooltip("Kolik sekund na jeden znak, KDYZ neni k dispozici zvukova hlaska (fallback rychlost).")]
        [SerializeField] private float typewriterFallbackSecondsPerChar = 0.03f;
        [Tooltip("Minimalni celkova doba psani, i kdyby byla hlaska/text velmi kratky - at to nebliknr moc rychle.")]
        [SerializeField] private float typewriterMinDuration = 0.4f;
        /// <summary>
        /// False while AnimateTypewriter is revealing a message; PressKeyShowAndBounceRoutine waits
        /// for it to become true before showing the icon.
        /// </summary>
        private bool _dialogueTextComplete = true;
        /// <summary>
        /// Bonus type whose tooltip text was last pushed into the hover tooltip. While the cursor
        /// stays on that type, UpdateMiniChatIconTooltip does nothing. The start value of -2 makes
        /// the first call with any other index do the work.
        /// </summary>
        private int _miniChatTooltipLastBonusType = -2;

        /// <summary>
        /// Set by other code before this screen is initialised. FinishInit takes it and clears it
        /// so it plays once. CurrentOpponent consults it so that the replay's first opponent is
        /// used before the replay starts.
        /// </summary>
        public static ReplayData PendingReplay;

        [Header("Bonus level (teleport)")]
        [Tooltip("Jak dlouho (s) trva roztoceni obrazovky pri propadu do bonus levelu i pri navratu zpet.")]
        [SerializeField] private float bonusSpinDuration = 1.2f;
        [Tooltip("Kolik otacek udela obrazovka pri propadu do bonus levelu.")]
        [SerializeField] private float bonusSpinTurns = 1f;
        [Tooltip("Na jak malo se deska pri propadu smrskne (0.05 = skoro do bodu).")]
        [SerializeField, Range(0.01f, 0.5f)] private float bonusSpinMinScale = 0.05f;
        [Tooltip("Jak dlouho se po sebrani teleportu jeste pocka, nez se deska zacne tocit pryc - at efekt sebrani stihne dobehnout.")]
        [SerializeField] private float bonusExcursionStartDelay = 0.45f;

        [Header("Bonus level - hlas")]
        [Tooltip("Speech ID, ze ktereho se pujci hlaska BONUS, kdyz ji nema kdo rict (bonus level nema soupere). Prazdne = nehraje se nic.")]
        [SerializeField] private string bonusFallbackSpeechId = "BABY";
        [Tooltip("Zalozni skupina nepratel pro tenhle hlas (stejny fallback retezec jako u ostatnich hlasek).")]
        [SerializeField] private string bonusFallbackEnemyGroupId = "";

        [Header("Bonus - celoobrazovkovy vir")]
        [Tooltip("Barva a sila celoobrazovkoveho viru pri propadu do bonus levelu.")]
        [SerializeField] private Color teleportOverlayColor = new Color(0.45f, 0.85f, 1f, 0.5f);

        [Header("Pause menu (RMB/Escape behem hry)")]
        [SerializeField] private GameObject pauseMenuPanel;
        [SerializeField] private Button pauseResumeButton;
        [Tooltip("Restart rozehraneho levelu (od zacatku, se stejnou deskou).")]
        [SerializeField] private Button pauseRestartButton;
        [SerializeField] private Button pauseOptionsButton;
        [SerializeField] private Button pauseExitButton;
        [SerializeField] private Button pauseQuitButton;

        [Header("Hi-Score dialog")]
        [SerializeField] private GameObject hiScoreEntryPanel;
        [SerializeField] private TMP_Text hiScoreEntryScoreLabel;
        [SerializeField] private TMP_InputField hiScoreEntryNameInput;
        [SerializeField] private Button hiScoreEntryConfirmButton;
        [Tooltip("Volitelne: tlacitko ZRUSIT v panelu podpisu do nejlepsich skore. Kdyz zustane prazdne, jde podpis zrusit Escapem / pravym tlacitkem mysi.")]
        [SerializeField] private Button hiScoreEntryCancelButton;
        [Tooltip("Mini editorek podpisu (ikonky, barvy, tucne/kurziva) primo v hi-score dialogu. Kdyz zustane prazdny, jmeno se bere jako obycejny text.")]
        [SerializeField] private SignatureEditor hiScoreSignatureEditor;
        /// <summary>
        /// Story-run total waiting to be signed; TryShowPendingHiScoreEntry also reads it.
        /// </summary>
        private int _pendingHiScoreTotal;
        /// <summary>
        /// True from the moment the panel is shown until it is closed. While it is set,
        /// HandleStoryRunFinished does not navigate away. While it is false,
        /// HandleHiScoreEntryConfirm refuses to store anything.
        /// </summary>
        private bool _hiScoreEntryPendingBeforeMenu;
        /// <summary>
        /// Used only by NavigateAfterStoryRunEnd to decide whether the demo end dialog comes first;
        /// reset once used.
        /// </summary>
        private bool _lastStoryRunCompletedAll;

        /// <summary>
        /// Non-null while a leave, restart or quit confirmation is open, so a second press does not
        /// open another one.
        /// </summary>
        private MelvaRex.UI.Dialog.DialogInterface _pauseConfirmDialog;
        /// <summary>
        /// The same guard for the hi-score cancel confirmation.
        /// </summary>
        private MelvaRex.UI.Dialog.DialogInterface _hiScoreCancelDialog;
        /// <summary>
        /// The StoryModeManager instance that Awake subscribed to, kept so that OnDestroy
        /// unsubscribes from that same instance.
        /// </summary>
        private StoryModeManager _subscribedStoryModeManager;
        /// <summary>
        /// Set when a game ends or a bonus excursion swaps levels, and cleared by Init.
        /// HandleNewGameStarted treats a non-null value as a level change and flies the HUD out and
        /// back.
        /// </summary>
        private CpuOpponent _previousOpponent;
        /// <summary>
        /// Set by HandleGameEnded on a draw, so the next game's intro dialogue is skipped once.
        /// </summary>
        private bool _previousGameWasDraw;

        [Tooltip("Bublina u portretu soupere (napad / smich / konec hry / '...' pri dialogu).")]
        [SerializeField] private MelvaRex.UI.CpuReactionBubble cpuReactionBubble;
        /// <summary>
        /// Handle of the running score count-up; a newer cell capture stops it before starting its
        /// own.
        /// </summary>
        private Coroutine _scoreBlinkRoutine;
        /// <summary>
        /// Last scores shown in the HUD. They are the start of the next count-up and the base for
        /// the "+N" delta, and are re-read from the game at every new game.
        /// </summary>
        private int _lastDisplayedPlayerScore;
        private int _lastDisplayedCpuScore;
        [Tooltip("Uzivatelsky SharedHoverTooltip prefab - pouziva se pro VSECHNY napovedy v teto obrazovce (mini-chat ikonka, CPU Ultimate hvezdicka atd).")]
        public GameObject sharedHoverTooltipPrefab;
        /// <summary>
        /// Whose turn the game last reported. HandleCellTakenForBlink uses it to decide which score
        /// moved.
        /// </summary>
        private bool _isPlayerTurn;
        /// <summary>
        /// Opponent of the replay level currently playing; CurrentOpponent gives it priority.
        /// </summary>
        private CpuOpponent _replayOpponent;
        /// <summary>
        /// Replay handed to the player whose first level has not started yet. In that window it
        /// lets CurrentOpponent resolve the first level's opponent.
        /// </summary>
        private ReplayData _replayBeingStarted;

        /// <summary>
        /// Created lazily by EnsureHiScoreFlyAnimator.
        /// </summary>
        private MelvaRex.UI.Dialog.DialogFlyAnimator _hiScoreFlyAnimator;
        /// <summary>
        /// Game whose events are currently subscribed. When it is null, Unsubscribe has nothing to
        /// remove.
        /// </summary>
        private NumberMatrixGame _subscribedGame;
        private Coroutine _pressKeyRoutine;
        /// <summary>
        /// Rest positions that the animations return to. Most are captured in Awake; the mini-chat
        /// body's is captured on first use.
        /// </summary>
        private Vector2 _pressKeyRestPos;
        private Coroutine _typewriterRoutine;
        private Vector2 _letsPlayRestPos;
        private Vector2 _dialogueBubbleRestPos;
        private Vector2 _playerHudRestPos;
        private Vector2 _cpuHudRestPos;
        private Vector2 _miniChatBodyRestPos;
        private bool _miniChatBodyRestPosCaptured;
        /// <summary>
        /// Hover tooltip type resolved by name at first use, and its component instance on the
        /// mini-chat icon.
        /// </summary>
        private System.Type _miniChatTooltipType;
        private MonoBehaviour _miniChatTooltip;

        /// <summary>
        /// Name of the ActionManager group holding the entrance, game start and intro actions;
        /// Clear and CancelReplayLevelPresentation empty it.
        /// </summary>
        private const string IntroActionGroup = "GameScreenIntro";

        private ScreenFlow _screenFlowValue;

        /// <summary>
        /// Last visibility applied to the back button. It is null until the first refresh, so that
        /// call always applies a value.
        /// </summary>
        private bool? _backHintShown;

        /// <summary>
        /// Speech key ("intro", "win", "lose" or "draw") and 1-based part number, used to build the
        /// speech file name of each message.
        /// </summary>
        private string _dialogueSpeechKey;
        private int _dialoguePartIndex;
        /// <summary>
        /// True while the options overlay opened from the pause menu is up.
        /// </summary>
        private bool _optionsOverlayOpen;
        /// <summary>
        /// Pause menu layout captured on the first LayoutPauseMenu call. The 90-unit step is kept
        /// only when fewer than two buttons exist.
        /// </summary>
        private RectTransform[] _pauseButtons;
        private Vector2 _pauseFirstButtonRest;
        private RectTransform _pauseBox;
        private Vector2 _pauseBoxRestSize;
        private Vector2 _pauseBoxRest;
        private float _pauseButtonStep = 90f;
        /// <summary>
        /// One-shot flags consumed by the next intro. The first skips the opponent dialogue; the
        /// second skips the banner together with the opening speech.
        /// </summary>
        private bool _skipNextIntroDialogue;
        private bool _skipNextIntroBanner;

        public override Type type => Type.GAME;

        /// <summary>
        /// Sounds are read from GameSounds at each use.
        /// </summary>
        private AudioClip dialogueClickSound => GameSounds.Instance.dialogueClick;

        private AudioClip scoreTickSound => GameSounds.Instance.hudScoreTick;

        /// <summary>
        /// Runs once per component lifetime. It wires the buttons, adds missing helper components,
        /// subscribes to the two long-lived game events and to the story manager, and records rest
        /// positions before any animation moves the elements.
        /// </summary>
        public void Awake()
        {
            if (backButton != null)
            {
                backButton.onClick.AddListener(HandleBack);
            }
            RefreshBackButtonHintVisibility();
            if (pauseResumeButton != null)
            {
                pauseResumeButton.onClick.AddListener(HandleResumeButton);
            }
            if (pauseRestartButton != null)
            {
                pauseRestartButton.onClick.AddListener(HandlePauseRestartButton);
            }
            if (pauseOptionsButton != null)
            {
                pauseOptionsButton.onClick.AddListener(HandlePauseOptionsButton);
            }
            if (pauseExitButton != null)
            {
                pauseExitButton.onClick.AddListener(HandlePauseExitButton);
            }
            if (pauseQuitButton != null)
            {
                pauseQuitButton.onClick.AddListener(HandlePauseQuitButton);
            }
            // Added only when the panel lacks one, so a component placed in the scene is kept and
            // none is duplicated.
            if (pauseMenuPanel != null && pauseMenuPanel.GetComponent<ModalWhileActive>() == null)
            {
                pauseMenuPanel.AddComponent<ModalWhileActive>();
            }
            if (hiScoreEntryPanel != null && hiScoreEntryPanel.GetComponent<ModalWhileActive>() == null)
            {
                hiScoreEntryPanel.AddComponent<ModalWhileActive>();
            }
            if (pauseMenuPanel != null)
            {
                pauseMenuPanel.SetActive(false);
            }
            if (historyPanel != null)
            {
                historyPanel.SetActive(false);
            }
            if (replayPlayer == null)
            {
                replayPlayer = gameObject.AddComponent<ReplayPlayer>();
            }
            if (dialogueBubbleButton != null)
            {
                dialogueBubbleButton.onClick.AddListener(HandleDialogueInput);
            }
            if (dialogueBackdropButton != null)
            {
                dialogueBackdropButton.onClick.AddListener(HandleDialogueInput);
            }
            if (pressKeyIcon != null)
            {
                _pressKeyRestPos = pressKeyIcon.anchoredPosition;
            }
            if (hiScoreEntryConfirmButton != null)
            {
                hiScoreEntryConfirmButton.onClick.AddListener(HandleHiScoreEntryConfirm);
            }
            if (hiScoreEntryCancelButton != null)
            {
                hiScoreEntryCancelButton.onClick.AddListener(HandleHiScoreEntryCancel);
            }
            if (historyButton != null)
            {
                historyButton.onClick.AddListener(HandleHistoryButton);
            }
            // Gives the history text a link tooltip that resolves links through the game and, when
            // a scroll viewport exists, limits hovering to it.
            if (historyContentText != null && numberMatrixGame != null)
            {
                HistoryLinkTooltip linkTooltip = historyContentText.GetComponent<HistoryLinkTooltip>();
                if (linkTooltip == null)
                {
                    linkTooltip = historyContentText.gameObject.AddComponent<HistoryLinkTooltip>();
                }
                linkTooltip.resolveLink = numberMatrixGame.ResolveHistoryLink;
                linkTooltip.tooltipPrefab = numberMatrixGame.SharedHoverTooltipPrefab;
                linkTooltip.visibleArea = historyScrollRect != null ? historyScrollRect.viewport : null;
            }
            if (numberMatrixGame != null)
            {
                // These two handlers stay attached for the object's lifetime and are removed in
                // OnDestroy. The per-game handlers are different: Init removes them and FinishInit
                // adds them again.
                numberMatrixGame.OnTotalScoreReadyForHud += HandleTotalScoreReadyForHud;
            }
            if (numberMatrixGame != null)
            {
                numberMatrixGame.OnBoardTransition += HideBoardAttachments;
            }
            _subscribedStoryModeManager = StoryModeManager.Instance;
            if (_subscribedStoryModeManager != null)
            {
                _subscribedStoryModeManager.OnStoryRunEnded += HandleStoryRunEnded;
            }
            // Captured before Init ever moves these elements, so every later animation returns
            // them to their layout positions.
            if (letsPlayBanner != null)
            {
                _letsPlayRestPos = letsPlayBanner.anchoredPosition;
            }
            if (dialogueBubble != null)
            {
                _dialogueBubbleRestPos = dialogueBubble.GetComponent<RectTransform>().anchoredPosition;
            }
            if (playerHudGroup != null)
            {
                _playerHudRestPos = playerHudGroup.anchoredPosition;
            }
            if (cpuHudGroup != null)
            {
                _cpuHudRestPos = cpuHudGroup.anchoredPosition;
            }
        }

        /// <summary>
        /// Lays out the intro text of each distinct opponent in the story's level list, one per
        /// frame. For each, it puts the joined localized lines into the dialogue body and forces a
        /// mesh update, then puts the original text back. It first resets the game's transient
        /// state and hides the hi-score panel and dialogue. With no body text, no manager or no
        /// levels, it stops after those resets.
        /// </summary>
        internal IEnumerator PrepareStartupPresentation()
        {
            if (numberMatrixGame != null)
            {
                numberMatrixGame.ResetTransientState();
            }
            if (hiScoreEntryPanel != null)
            {
                hiScoreEntryPanel.SetActive(false);
            }
            if (dialogueModalRoot != null)
            {
                dialogueModalRoot.SetActive(false);
            }

            StoryModeManager manager = StoryModeManager.Instance;
            if (dialogueBodyText == null || manager == null)
            {
                yield break;
            }
            if (manager.levels == null)
            {
                yield break;
            }

            string original = dialogueBodyText.text;
            try
            {
                // HashSet.Add returns false for a repeat, so an opponent used by three levels is
                // laid out only once.
                HashSet<CpuOpponent> opponents = new HashSet<CpuOpponent>();
                foreach (LevelData level in manager.levels)
                {
                    CpuOpponent opponent = level != null ? level.opponent : null;
                    if (opponent == null || !opponents.Add(opponent) || opponent.introDialogue == null)
                    {
                        continue;
                    }
                    dialogueBodyText.text = string.Join("\n", LocalizeDialogueLines(opponent, opponent.introDialogue, "intro"));
                    dialogueBodyText.ForceMeshUpdate(true, false);
                    yield return null;
                }
            }
            finally
            {
                // The finally block restores the original text when the loop ends and also when
                // the iterator is disposed early.
                dialogueBodyText.text = original;
                dialogueBodyText.ForceMeshUpdate(true, false);
            }
        }

        /// <summary>
        /// Hides the base Update with new and calls it first. Each frame it forwards the confirm
        /// key to an open dialogue, toggles and pages the history panel, then refreshes the
        /// mini-chat, the axis arrows and the back button.
        /// </summary>
        private new void Update()
        {
            base.Update();
            if (dialogueModalRoot != null && dialogueModalRoot.activeSelf && KeyBinds.WasPressed(InputActionId.GameConfirm, KeyBinds.InputContext.Game))
            {
                HandleDialogueInput();
            }
            if (historyButton != null && historyButton.isActiveAndEnabled && historyButton.interactable && KeyBinds.WasPressed(InputActionId.GameHistory, KeyBinds.InputContext.Game))
            {
                HandleHistoryButton();
            }
            // The paging keys act only while the panel is both marked shown and active, so they do
            // nothing during its slide-out.
            if (_historyShown && historyPanel != null && historyPanel.activeSelf)
            {
                if (KeyBinds.WasPressedOrRepeated(InputActionId.GameHistoryPageUp, KeyBinds.InputContext.Game))
                {
                    ScrollHistoryPage(1);
                }
                if (KeyBinds.WasPressedOrRepeated(InputActionId.GameHistoryPageDown, KeyBinds.InputContext.Game))
                {
                    ScrollHistoryPage(-1);
                }
            }
            RefreshMiniChat();
            RefreshAxisArrow();
            RefreshBackButtonHintVisibility();
        }

        /// <summary>
        /// True only during the player's own turn in the Playing flow, while the game is past its
        /// intro, not animating a cell capture and not over. The mini-chat and the axis arrows both
        /// hide when it is false.
        /// </summary>
        private bool PlayerHighlightVisible =>
            _isPlayerTurn
            && _screenFlow == ScreenFlow.Playing
            && numberMatrixGame != null
            && !numberMatrixGame.IsInIntroPhase
            && !numberMatrixGame.IsTakingCell
            && !numberMatrixGame.IsGameOver;

        /// <summary>
        /// Updates the mini-chat each frame in one of three states. If the highlight is hidden, it
        /// clears the text and hides the title and icon. If a bonus is under the cursor, it shows
        /// the bonus's tooltip text and icon. Otherwise it shows the cell value, signed, under the
        /// score title.
        /// </summary>
        private void RefreshMiniChat()
        {
            if (miniChatText == null || numberMatrixGame == null)
            {
                return;
            }

            if (!PlayerHighlightVisible)
            {
                ApplyMiniChatPulse(null);
                if (miniChatBodyText != null)
                {
                    miniChatBodyText.text = "";
                }
                if (miniChatTitleText != null)
                {
                    miniChatTitleText.gameObject.SetActive(false);
                }
                if (miniChatIcon != null)
                {
                    miniChatIcon.gameObject.SetActive(false);
                }
                return;
            }

            // A bonus takes priority: when GetCursorBonusType returns a value, the cell value is
            // not read at all.
            int? bonusType = numberMatrixGame.GetCursorBonusType();
            if (bonusType.HasValue)
            {
                ApplyMiniChatPulse(null);
                if (miniChatTitleText != null)
                {
                    miniChatTitleText.gameObject.SetActive(false);
                }
                if (miniChatBodyText != null)
                {
                    miniChatBodyText.text = LocalizationManager.Instance.GetBonusTooltip(bonusType.Value, null).Item1;
                }
                if (miniChatIcon != null)
                {
                    Sprite icon = GetMiniChatBonusIcon(bonusType.Value);
                    miniChatIcon.sprite = icon;
                    miniChatIcon.gameObject.SetActive(icon != null);
                    UpdateMiniChatIconTooltip(bonusType.Value);
                }
                return;
            }

            int? cellValue = numberMatrixGame.GetCursorCellValue();
            ApplyMiniChatPulse(cellValue);
            if (miniChatBodyText != null)
            {
                // Non-negative values get an explicit plus: 5 shows "+5" in gold, 0 shows "+0" in
                // gold, and -3 shows "-3" in blue. With no value under the cursor, the text is
                // empty and the title is hidden.
                miniChatBodyText.text = cellValue.HasValue
                    ? (cellValue.Value >= 0 ? "+" + cellValue.Value : cellValue.Value.ToString())
                    : "";
                if (cellValue.HasValue && cellValue.Value < 0)
                {
                    miniChatBodyText.color = GameColors.Blue;
                }
                else
                {
                    miniChatBodyText.color = GameColors.Gold;
                }
            }
            if (miniChatTitleText != null)
            {
                miniChatTitleText.gameObject.SetActive(cellValue.HasValue);
                miniChatTitleText.text = LocalizationManager.Instance.Get("game.score_label");
            }
            if (miniChatIcon != null)
            {
                miniChatIcon.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Pulses the mini-chat body in proportion to the value's size relative to the level's
        /// maximum. Null, zero or negative values put the text back at rest.
        /// </summary>
        private void ApplyMiniChatPulse(int? value)
        {
            if (miniChatBodyText == null)
            {
                return;
            }

            RectTransform rect = miniChatBodyText.rectTransform;
            // Rest scale and position are captured on the first call, before any pulse changes
            // them.
            if (!_miniChatBodyRestCaptured)
            {
                _miniChatBodyRestScale = rect.localScale;
                _miniChatBodyRestCaptured = true;
            }
            if (!_miniChatBodyRestPosCaptured)
            {
                _miniChatBodyRestPos = rect.anchoredPosition;
                _miniChatBodyRestPosCaptured = true;
            }

            float strength = 0f;
            if (value.HasValue && value.Value > 0)
            {
                // Strength is the value's share of the maximum, clamped to 1, so maxValue 10 and
                // value 5 give 0.5. A maxValue of 0 is treated as 1, so the division is never by
                // zero.
                strength = Mathf.Clamp01((float)value.Value / Mathf.Max(1, numberMatrixGame.maxValue));
            }
            if (strength <= 0f || miniChatPulseMaxAmount <= 0f)
            {
                rect.localScale = _miniChatBodyRestScale;
                rect.anchoredPosition = _miniChatBodyRestPos;
                return;
            }

            // With the default settings and strength 0.5, the phase advances at lerp(2.2, 5, 0.5)
            // = 3.6 radians per second, and the scale swings between 0.97 and 1.03 of rest.
            _miniChatPulsePhase += GameClock.DeltaTime * Mathf.Lerp(miniChatPulseMinSpeed, miniChatPulseMaxSpeed, strength);
            float scale = 1f + Mathf.Sin(_miniChatPulsePhase) * miniChatPulseMaxAmount * strength;
            rect.localScale = _miniChatBodyRestScale * scale;
            // Scaling happens around the rect's pivot. Shifting by the text bounds center times (1
            // - scale) keeps that center fixed on screen, so the text swells around its own middle
            // even when the pivot is elsewhere.
            Vector3 center = miniChatBodyText.textBounds.center;
            rect.anchoredPosition = _miniChatBodyRestPos + new Vector2(center.x * _miniChatBodyRestScale.x, center.y * _miniChatBodyRestScale.y) * (1f - scale);
        }

        /// <summary>
        /// Gives the mini-chat icon a hover tooltip for the bonus under the cursor. The tooltip
        /// type is found by name through reflection and attached to the icon once. It gets
        /// sharedHoverTooltipPrefab through its tooltipPrefab field, then SetBonusStyle is called
        /// with the localized title and body. A call for the same bonus type as last time returns
        /// at once.
        /// </summary>
        private void UpdateMiniChatIconTooltip(int bonusTypeIndex)
        {
            if (miniChatIcon == null || bonusTypeIndex == _miniChatTooltipLastBonusType)
            {
                return;
            }
            // Recorded before the type lookup, so when the tooltip type cannot be found, repeated
            // calls for the same bonus type do not search again.
            _miniChatTooltipLastBonusType = bonusTypeIndex;

            if (_miniChatTooltipType == null)
            {
                _miniChatTooltipType = System.Type.GetType("MelvaRex.UI.HoverTooltip, Assembly-CSharp");
            }
            if (_miniChatTooltipType == null)
            {
                return;
            }

            if (_miniChatTooltip == null)
            {
                Image image = miniChatIcon.GetComponent<Image>();
                if (image != null)
                {
                    // The icon has to receive raycasts for the hover tooltip to notice the
                    // pointer.
                    image.raycastTarget = true;
                }
                _miniChatTooltip = (MonoBehaviour)miniChatIcon.GetComponent(_miniChatTooltipType);
                if (_miniChatTooltip == null)
                {
                    _miniChatTooltip = (MonoBehaviour)miniChatIcon.gameObject.AddComponent(_miniChatTooltipType);
                }
                _miniChatTooltipType.GetField("tooltipPrefab").SetValue(_miniChatTooltip, sharedHoverTooltipPrefab);
            }

            (string title, string body) tooltip = LocalizationManager.Instance.GetBonusTooltip(bonusTypeIndex, null);
            _miniChatTooltipType.GetMethod("SetBonusStyle").Invoke(_miniChatTooltip, new object[] { tooltip.title, tooltip.body });
        }

        private Sprite GetMiniChatBonusIcon(int bonusTypeIndex)
        {
            if (numberMatrixGame == null)
            {
                return null;
            }
            return numberMatrixGame.GetBonusIconFor(bonusTypeIndex);
        }

        /// <summary>
        /// Every assignment refreshes the back button, because its visibility depends on the flow.
        /// </summary>
        private ScreenFlow _screenFlow
        {
            get => _screenFlowValue;
            set
            {
                _screenFlowValue = value;
                RefreshBackButtonHintVisibility();
            }
        }

        /// <summary>
        /// Mirrors the first checks in HandleBackButton. It is true when the hi-score panel is
        /// open, when there is no pause menu (Back leaves the screen) or when the pause menu is
        /// open (Back resumes). Otherwise Back does something only in the Playing flow.
        /// </summary>
        private bool BackButtonDoesSomething
        {
            get
            {
                if (hiScoreEntryPanel != null && hiScoreEntryPanel.activeSelf)
                {
                    return true;
                }
                if (pauseMenuPanel == null)
                {
                    return true;
                }
                if (pauseMenuPanel.activeSelf)
                {
                    return true;
                }
                return _screenFlowValue == ScreenFlow.Playing;
            }
        }

        /// <summary>
        /// Called every frame and on each flow change, but it touches the button only when the
        /// computed visibility differs from the last one applied.
        /// </summary>
        private void RefreshBackButtonHintVisibility()
        {
            if (backButton == null)
            {
                return;
            }
            bool shown = BackButtonDoesSomething;
            if (_backHintShown.HasValue && _backHintShown.Value == shown)
            {
                return;
            }
            _backHintShown = shown;
            backButton.gameObject.SetActive(shown);
        }

        /// <summary>
        /// Tears down what a previous match may have left. It records the match as abandoned in
        /// stats, cancels a bonus excursion, unpauses the clock, stops game audio and any replay,
        /// and clears replay references. Then it clears the intro action group, stops coroutines on
        /// this screen and on the game, and removes board cells and flying clones.
        /// </summary>
        public override void Clear()
        {
            _optionsOverlayOpen = false;
            GameStats.MatchAbandoned("exit");
            CancelBonusExcursion();
            GameClock.SetPaused(false);
            if (numberMatrixGame != null && numberMatrixGame.audio != null)
            {
                numberMatrixGame.audio.StopGameAudio();
            }
            if (replayPlayer != null && replayPlayer.IsPlaying)
            {
                replayPlayer.StopReplay(numberMatrixGame);
            }
            _replayOpponent = null;
            _replayBeingStarted = null;
            base.Clear();

            ActionManager.Instance.Clear(IntroActionGroup);

            // One Clear can leave a root action in the group, so the loop repeats. Each pass
            // empties the queue first and stops once no root action remains, with at most ten
            // passes.
            for (int i = 0; i < 10; i++)
            {
                MelvaRex.Utils.Actions.Common.GameActions group = ActionManager.Instance.GetGameActions(IntroActionGroup);
                if (group == null)
                {
                    break;
                }

                group.queue.Clear();

                if (group.GetCurrentRootAction() == null)
                {
                    break;
                }

                ActionManager.Instance.Clear(IntroActionGroup);
            }

            // Stopping the coroutines of both this screen and the game means intro, dialogue,
            // blink and bonus routines from before cannot touch the new match.
            StopAllCoroutines();
            if (numberMatrixGame != null)
            {
                numberMatrixGame.StopAllCoroutines();
                numberMatrixGame.ClearBoardCells();
                numberMatrixGame.ClearFlyClones();
            }
            if (dialogueModalRoot != null)
            {
                dialogueModalRoot.SetActive(false);
            }
        }

        /// <summary>
        /// The pause menu handlers play the UI click themselves, so the base class's automatic
        /// button sound is turned off.
        /// </summary>
        protected override bool WantsButtonClickSfx => false;

        /// <summary>
        /// Prepares the screen for a new visit. It unpauses, sets the flow to Intro, calls Clear,
        /// resets per-match fields and HUD texts, and hides every overlay. It parks the HUD groups
        /// off screen, hides the board and puts the game in its intro phase. The rest runs one
        /// frame later in FinishInitRoutine, which is what eventually calls completed.
        /// </summary>
        public override void Init(Action completed)
        {
            SetGamePaused(false);
            if (pauseMenuPanel != null)
            {
                pauseMenuPanel.SetActive(false);
            }
            _screenFlow = ScreenFlow.Intro;
            Clear();

            _pressKeyRoutine = null;
            _scoreBlinkRoutine = null;
            _previousOpponent = null;
            _previousGameWasDraw = false;
            _lastDisplayedPlayerScore = 0;
            _lastDisplayedCpuScore = 0;
            if (numberMatrixGame != null)
            {
                numberMatrixGame.ResetTransientState();
                numberMatrixGame.ResolvePlayerUltimateIconEarly();
            }

            _axisArrowActive = false;

            _dialogueQueue.Clear();

            if (playerHourglass != null) playerHourglass.SetActive(false);
            if (cpuHourglass != null) cpuHourglass.SetActive(false);

            if (historyPanel != null)
            {
                historyPanel.SetActive(false);
            }
            // Existing handlers are removed here because FinishInit subscribes again. Without
            // this, each visit would add another copy of every handler.
            Unsubscribe();
            // Clear has already deactivated the modal root, so HideDialogue sees no open intro
            // dialogue and queues no intro. The cursor and mini-chat it may switch on are switched
            // off again below.
            HideDialogue();

            _isPlayerTurn = false;
            if (miniChatBodyText != null)
            {
                miniChatBodyText.text = "";
            }
            _axisArrowActive = false;
            if (axisArrowStart != null)
            {
                axisArrowStart.gameObject.SetActive(false);
                CanvasGroup ag = axisArrowStart.GetComponent<CanvasGroup>();
                if (ag != null)
                {
                    ag.alpha = 0f;
                }
            }
            if (axisArrowEnd != null)
            {
                axisArrowEnd.gameObject.SetActive(false);
                CanvasGroup ag = axisArrowEnd.GetComponent<CanvasGroup>();
                if (ag != null)
                {
                    ag.alpha = 0f;
                }
            }
            if (gameCursor != null)
            {
                gameCursor.SetActive(false);
                CanvasGroup cg = gameCursor.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = 0f;
                }
            }
            if (miniChatText != null)
            {
                miniChatText.gameObject.SetActive(false);
            }
            if (pressKeyIcon != null) pressKeyIcon.gameObject.SetActive(false);
            if (letsPlayBanner != null) letsPlayBanner.gameObject.SetActive(false);
            if (gameOverText != null) gameOverText.SetActive(false);
            if (messageWin != null) messageWin.SetActive(false);
            if (messageLose != null) messageLose.SetActive(false);
            if (messageDraw != null) messageDraw.SetActive(false);
            if (pressAnyKeyText != null) pressAnyKeyText.SetActive(false);
            if (gameOverRevealLine != null) gameOverRevealLine.SetActive(false);
            if (hiScoreEntryPanel != null) hiScoreEntryPanel.SetActive(false);
            _hiScoreEntryPendingBeforeMenu = false;
            if (newGameButton != null) newGameButton.SetActive(false);
            if (playerScoreText != null) playerScoreText.text = "0";
            if (cpuScoreText != null) cpuScoreText.text = "0";
            if (finalScoreText != null) finalScoreText.SetActive(true);
            if (finalScoreValueText != null) finalScoreValueText.text = "0";
            // Shows the best local entry for the current board, or hides the element when that is
            // zero or not relevant.
            RefreshHudHiScore();

            PlaceHudsOffScreen();

            if (numberMatrixGame != null)
            {
                numberMatrixGame.SetBoardVisible(false);
                numberMatrixGame.EnterIntroPhase();
                if (numberMatrixGame.board != null)
                {
                    // A spin interrupted by Clear may have left the board rotated, so the rotation
                    // is reset here.
                    numberMatrixGame.board.localRotation = Quaternion.identity;
                }
            }

            StartCoroutine(FinishInitRoutine(completed));
        }

        /// <summary>
        /// Defers FinishInit by one frame.
        /// </summary>
        private IEnumerator FinishInitRoutine(Action completed)
        {
            yield return null;

            try
            {
                FinishInit(completed);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                //* Musi se tady dat completed, jinak nemuzeme zavrit loading screen a hra zustane treba cernej. *//
                completed();
            }
        }

        /// <summary>
        /// Applies the current opponent's visuals, then picks one of two starts. A pending replay
        /// is consumed once and the replay callbacks are hooked up, followed by the entrance and a
        /// "StartReplay" action. Otherwise the entrance is followed by a "StartGame" action that
        /// prepares the story level and calls NewGame. In both cases completed is called once the
        /// actions have been added, without waiting for them to run.
        /// </summary>
        private void FinishInit(Action completed)
        {
            ApplyOpponentVisual(CurrentOpponent);

            if (numberMatrixGame != null)
            {
                numberMatrixGame.RefreshCpuNameDisplay();
            }

            if (PendingReplay != null)
            {
                // PendingReplay is cleared before use so that a later Init does not play the same
                // replay again. _replayBeingStarted keeps the replay visible to CurrentOpponent
                // until its first level starts.
                ReplayData replay = PendingReplay;
                PendingReplay = null;
                _replayBeingStarted = replay;
                replayPlayer.OnBeforeLevelJump = CancelReplayLevelPresentation;
                replayPlayer.OnLevelStarted = HandleReplayLevelStarted;
                replayPlayer.OnReplayFinished = HandleReplayFinished;
                SubscribeGameEvents();

                ActionManager.Instance.AddAction(new GameActionCoroutine(ScreenEntranceSequenceRoutine, "ScreenEntrance"), IntroActionGroup);
                // The level count is zero when the replay has no entry list.
                GameStats.ReplayStarted(replay.modeName, replay.levelEntries != null ? replay.levelEntries.Count : 0);
                ActionManager.Instance.AddAction(new GameActionSimple(() =>
                {
                    replayPlayer.PlayReplay(replay, numberMatrixGame);
                }, 0f, "StartReplay"), IntroActionGroup);
            }
            else if (numberMatrixGame != null)
            {
                SubscribeGameEvents();

                ActionManager.Instance.AddAction(new GameActionCoroutine(ScreenEntranceSequenceRoutine, "ScreenEntrance"), IntroActionGroup);
                ActionManager.Instance.AddAction(new GameActionSimple(() =>
                {
                    StoryModeManager.Instance.PrepareGame(numberMatrixGame);
                    numberMatrixGame.NewGame();
                }, 0f, "StartGame"), IntroActionGroup);
            }

            completed();
        }

        /// <summary>
        /// Subscribes every per-game handler, and Unsubscribe removes the same set. OnGameEnded and
        /// OnNewGameStarted each get two handlers: one for the hourglasses or screen flow, and one
        /// for the CPU bubble.
        /// </summary>
        private void SubscribeGameEvents()
        {
            _subscribedGame = numberMatrixGame;
            GameStats.Attach(numberMatrixGame);
            _subscribedGame.OnNewGameStarted += HandleNewGameStarted;
            _subscribedGame.OnGameEnded += HandleGameEndedTurnOffHourglasses;
            _subscribedGame.OnGameOverRevealComplete += HandleGameEnded;
            _subscribedGame.OnTurnChanged += HandleTurnChanged;
            _subscribedGame.OnCellTaken += HandleCellTakenForBlink;
            _subscribedGame.OnMoveHistoryChanged += HandleMoveHistoryChanged;
            _subscribedGame.OnTestLevelFinished += HandleTestLevelFinished;
            _subscribedGame.OnGameOverCleanup += HandleGameOverCleanup;
            _subscribedGame.OnStoryRunFinished += HandleStoryRunFinished;
            _subscribedGame.OnCpuReaction += HandleCpuReaction;
            _subscribedGame.OnGameEnded += HandleGameEndedCpuBubble;
            _subscribedGame.OnNewGameStarted += HandleNewGameCpuBubble;
            _subscribedGame.OnTeleportTakenByPlayer += HandleTeleportTakenByPlayer;
            _subscribedGame.OnReplayTeleportTaken += HandleReplayTeleportTaken;
            _subscribedGame.OnReplayBonusSegmentEnded += HandleReplayBonusSegmentEnded;
            _subscribedGame.OnFinalMoveChosen += HandleFinalMoveChosen;

            if (cpuReactionBubble != null)
            {
                cpuReactionBubble.HideImmediate();
            }
        }

        private AudioClip teleportSound => GameSounds.Instance.teleportTransition;

        private Sprite _letsPlayOriginalSprite;
        private bool _letsPlayOriginalSpriteCaptured;

        /// <summary>
        /// Puts the bonus sprite on the banner for a bonus level when one is assigned, and the
        /// banner's original sprite otherwise. The original is captured the first time, before any
        /// swap, so it can always be restored. The image is looked up on the banner first, then on
        /// its children, inactive ones included.
        /// </summary>
        private void ApplyLetsPlayBannerSprite(bool bonus)
        {
            if (letsPlayBanner == null)
            {
                return;
            }

            Image image = letsPlayBanner.GetComponent<Image>();
            if (image == null)
            {
                image = letsPlayBanner.GetComponentInChildren<Image>(true);
            }
            if (image == null)
            {
                return;
            }

            if (!_letsPlayOriginalSpriteCaptured)
            {
                _letsPlayOriginalSprite = image.sprite;
                _letsPlayOriginalSpriteCaptured = true;
            }

            if (bonus && bonusBannerSprite != null)
            {
                image.sprite = bonusBannerSprite;
            }
            else
            {
                image.sprite = _letsPlayOriginalSprite;
            }
        }

        /// <summary>
        /// Null clears the override, so the story's own level is active again.
        /// </summary>
        private void SetActiveLevelOverride(LevelData level)
        {
            if (StoryModeManager.Instance != null)
            {
                StoryModeManager.Instance.SetActiveLevelOverride(level);
            }
        }

        [Tooltip("Obrazek s napisem BONUS - prileti misto LET'S PLAY na zacatku bonus levelu. Kdyz zustane prazdne, pouzije se obvykly LET'S PLAY banner.")]
        [SerializeField] private Sprite bonusBannerSprite;

        /// <summary>
        /// State of one bonus excursion: the snapshot and level to return to, whether the next
        /// intro plays the return swirl, and the routine handle so it can be stopped.
        /// </summary>
        private bool _bonusExcursionRunning;
        private NumberMatrixGame.GameStateSnapshot _bonusReturnSnapshot;
        private LevelData _bonusReturnLevel;
        private bool _bonusReturnSwirl;
        private Coroutine _bonusExcursionRoutine;
        private TeleportSwirlOverlay _teleportSwirlOverlay;

        /// <summary>
        /// Starts a bonus excursion when the player takes a teleport. It does nothing if an
        /// excursion is already running or the game is already a bonus level. If no bonus level
        /// resolves for the id, it logs a warning and play continues.
        /// </summary>
        private void HandleTeleportTakenByPlayer(string bonusLevelGuid)
        {
            if (_bonusExcursionRunning)
            {
                return;
            }

            if (numberMatrixGame == null || numberMatrixGame.bonusLevelMode)
            {
                return;
            }

            StoryModeManager manager = StoryModeManager.Instance;
            if (manager == null)
            {
                return;
            }

            LevelData bonusLevel = manager.ResolveBonusLevel(bonusLevelGuid);
            if (bonusLevel == null)
            {
                Debug.LogWarning("[GameScreen] Teleport sebran, ale neni zadny bonus level - zajizdka se preskakuje. Pravy klik na StoryModeManager > 'Rebuild Bonus Levels' a uloz scenu.");
                return;
            }

            _bonusExcursionRoutine = StartCoroutine(BonusExcursionRoutine(bonusLevel));
        }

        /// <summary>
        /// Waits up to four seconds of game time for any speech to finish, then shows the
        /// opponent's win outro and waits until the dialogue is closed. stillValid lets a replay
        /// abandon every wait once it moves to another segment; the live excursion passes a check
        /// that is always true.
        /// </summary>
        private IEnumerator BonusOutroDialogueRoutine(CpuOpponent opponent, Func<bool> stillValid)
        {
            NumberMatrixAudioSystem audio = numberMatrixGame != null ? numberMatrixGame.audio : null;
            float waited = 0f;
            while (audio != null && audio.IsSpeechPlaying && waited < 4f && stillValid())
            {
                waited += GameClock.DeltaTime;
                yield return null;
            }
            if (!stillValid())
            {
                yield break;
            }

            if (opponent != null && opponent.outroDialogueOnWin != null && opponent.outroDialogueOnWin.Length > 0)
            {
                // The flag is raised before ShowDialogue and dropped again when nothing is shown,
                // so the final wait loop cannot hang on an empty outro. When a shown dialogue
                // closes, HideDialogue clears the flag.
                numberMatrixGame.outroDialogueShowing = true;
                if (!ShowDialogue(GetLocalizedOpponentName(opponent), LocalizeDialogueLines(opponent, opponent.outroDialogueOnWin, "win"), "win"))
                {
                    numberMatrixGame.outroDialogueShowing = false;
                }
            }

            while (numberMatrixGame.outroDialogueShowing && stillValid())
            {
                yield return null;
            }
        }

        /// <summary>
        /// During a replay the teleport spin runs as a coroutine. When this object is inactive no
        /// coroutine can start, so the segment is advanced at once.
        /// </summary>
        private void HandleReplayTeleportTaken()
        {
            if (!isActiveAndEnabled)
            {
                numberMatrixGame.AdvanceReplaySegment();
                return;
            }
            StartCoroutine(ReplayTeleportRoutine());
        }

        /// <summary>
        /// The same fallback for the end of a replayed bonus segment.
        /// </summary>
        private void HandleReplayBonusSegmentEnded()
        {
            if (!isActiveAndEnabled)
            {
                numberMatrixGame.AdvanceReplaySegment();
                return;
            }
            StartCoroutine(ReplayBonusEndRoutine());
        }

        /// <summary>
        /// Index of the replay level the ReplayPlayer driver is on, or -1 when the game has no such
        /// driver.
        /// </summary>
        private int ReplaySegmentIndex => numberMatrixGame != null && numberMatrixGame.ReplayDriver is ReplayPlayer driver ? driver.CurrentLevelIndex : -1;
        /// <summary>
        /// True while the game is still replaying the given segment. Checking it after each wait
        /// lets a seek or jump abandon the rest of a routine.
        /// </summary>
        private bool ReplayStillOnSegment(int segment) => numberMatrixGame != null && numberMatrixGame.replayMode && ReplaySegmentIndex == segment;

        /// <summary>
        /// Replay version of the teleport: the start delay, the spin-out, then
        /// AdvanceReplaySegment, with a segment check after each wait.
        /// </summary>
        private IEnumerator ReplayTeleportRoutine()
        {
            int segment = ReplaySegmentIndex;
            if (bonusExcursionStartDelay > 0f)
            {
                yield return new WaitForGameSeconds(bonusExcursionStartDelay);
            }
            if (!ReplayStillOnSegment(segment))
            {
                yield break;
            }

            yield return SpinBoardRoutine(true);
            if (!ReplayStillOnSegment(segment))
            {
                yield break;
            }

            numberMatrixGame.AdvanceReplaySegment();
        }

        /// <summary>
        /// Replay version of the bonus end: the outro dialogue, up to three seconds for effects to
        /// settle, the spin back, then AdvanceReplaySegment. It stops as soon as the replay leaves
        /// the segment.
        /// </summary>
        private IEnumerator ReplayBonusEndRoutine()
        {
            int segment = ReplaySegmentIndex;
            yield return BonusOutroDialogueRoutine(CurrentOpponent, () => ReplayStillOnSegment(segment));
            if (!ReplayStillOnSegment(segment))
            {
                yield break;
            }

            yield return numberMatrixGame.WaitForTransientVfx(3f);
            if (!ReplayStillOnSegment(segment))
            {
                yield break;
            }

            yield return SpinBoardRoutine(false);
            if (!ReplayStillOnSegment(segment))
            {
                yield break;
            }

            numberMatrixGame.AdvanceReplaySegment();
        }

        /// <summary>
        /// Stops an excursion at any stage and returns the game to its normal level state. It
        /// clears all excursion fields, removes the level override, drops the bonus flags,
        /// straightens the board and hides the swirl. Every step also works when no excursion is
        /// running, so Clear, restart and replay jumps call it without checking.
        /// </summary>
        private void CancelBonusExcursion()
        {
            if (_bonusExcursionRoutine != null)
            {
                StopCoroutine(_bonusExcursionRoutine);
                _bonusExcursionRoutine = null;
            }
            _bonusExcursionRunning = false;
            _bonusReturnSnapshot = null;
            _bonusReturnLevel = null;
            _bonusReturnSwirl = false;
            SetActiveLevelOverride(null);
            if (numberMatrixGame != null)
            {
                numberMatrixGame.bonusExcursionActive = false;
                numberMatrixGame.bonusLevelMode = false;
                if (numberMatrixGame.board != null)
                {
                    numberMatrixGame.board.localRotation = Quaternion.identity;
                }
            }
            if (_teleportSwirlOverlay != null && _teleportSwirlOverlay.rect != null)
            {
                _teleportSwirlOverlay.rect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs a whole bonus excursion. It snapshots the running game and level, spins the board
        /// away, and starts the bonus level with the snapshot's player score as a display offset.
        /// It waits for that game and its outro to end, then spins back and restores the original
        /// level and snapshot. The original level restarts without intro dialogue or banner, and
        /// the bonus points are added to the restored player score.
        /// </summary>
        private IEnumerator BonusExcursionRoutine(LevelData bonusLevel)
        {
            _bonusExcursionRunning = true;
            numberMatrixGame.bonusExcursionActive = true;

            _bonusReturnSnapshot = numberMatrixGame.CaptureStateSnapshot();
            _bonusReturnLevel = StoryModeManager.Instance.CurrentLevel;

            if (bonusExcursionStartDelay > 0f)
            {
                // Real time here, unlike the replay version, so the game clock does not affect it.
                yield return new WaitForSecondsRealtime(bonusExcursionStartDelay);
            }

            yield return SpinBoardRoutine(true);

            // Recording the opponent makes the bonus level's new game count as a level change, so
            // the HUD flies out and back around the switch.
            _previousOpponent = CurrentOpponent;
            SetActiveLevelOverride(bonusLevel);
            bonusLevel.ApplyTo(numberMatrixGame);
            // With a snapshot player score of 40, the bonus game's HUD starts from 40 instead of
            // 0.
            numberMatrixGame.InjectBonusScoreDisplayOffset(_bonusReturnSnapshot.playerScore);
            numberMatrixGame.NewGame();
            numberMatrixGame.BeginBonusLevel();

            while (!numberMatrixGame.IsGameOver)
            {
                yield return null;
            }

            CpuOpponent bonusOpponent = bonusLevel != null ? bonusLevel.opponent : null;
            yield return BonusOutroDialogueRoutine(bonusOpponent, () => true);

            int bonusScore = numberMatrixGame.PlayerScore;
            yield return numberMatrixGame.WaitForTransientVfx(3f);
            yield return SpinBoardRoutine(false);

            numberMatrixGame.bonusLevelMode = false;
            // Read before the override is cleared, so the return to the original level also counts
            // as a level change.
            _previousOpponent = CurrentOpponent;
            SetActiveLevelOverride(null);
            if (_bonusReturnLevel != null)
            {
                _bonusReturnLevel.ApplyTo(numberMatrixGame);
            }
            numberMatrixGame.PrepareRestoreFromSnapshot(_bonusReturnSnapshot);
            // On the return, the intro skips the dialogue and banner and plays the swirl while the
            // board grows back.
            _skipNextIntroDialogue = true;
            _skipNextIntroBanner = true;
            _bonusReturnSwirl = true;
            numberMatrixGame.NewGame();
            // With a snapshot score of 40 and 12 points won in the bonus level, the restored game
            // ends up at 52.
            _bonusReturnSnapshot.playerScore += bonusScore;

            float holdScores = 0f;
            // For 1.5 s of unscaled time, the snapshot's scores and turn are written back every
            // frame, so any change to them in that window is overwritten.
            while (holdScores < 1.5f)
            {
                holdScores += Time.unscaledDeltaTime;
                numberMatrixGame.ApplySnapshotScoresAndTurn(_bonusReturnSnapshot);
                yield return null;
            }

            if (bonusScore != 0)
            {
                Debug.Log("[GameScreen] Bonus level dal hraci " + bonusScore + " bodu - pripocteno do rozehrane hry.");
            }

            _bonusReturnSnapshot = null;
            _bonusReturnLevel = null;
            _bonusExcursionRunning = false;
            _bonusExcursionRoutine = null;
            numberMatrixGame.bonusExcursionActive = false;
        }

        /// <summary>
        /// Spins and shrinks the board on an ease-in curve. True is passed when leaving for the
        /// bonus level and false when coming back. Both directions hide the cursor and axis arrows
        /// and play the teleport sound. Only the first shows the swirl overlay and hides the board
        /// at the end. The rotation is reset afterwards, but the board stays at bonusSpinMinScale.
        /// </summary>
        private IEnumerator SpinBoardRoutine(bool clockwise)
        {
            RectTransform boardRect = numberMatrixGame != null ? numberMatrixGame.board : null;
            if (boardRect == null)
            {
                yield break;
            }

            if (numberMatrixGame.cursor != null)
            {
                numberMatrixGame.cursor.SetVisible(false);
            }
            _axisArrowActive = false;
            if (axisArrowStart != null)
            {
                axisArrowStart.gameObject.SetActive(false);
            }
            if (axisArrowEnd != null)
            {
                axisArrowEnd.gameObject.SetActive(false);
            }

            float duration = Mathf.Max(0.05f, bonusSpinDuration);
            float sign = clockwise ? 1f : -1f;
            // With one turn the angle is 360 or -360 degrees. Since eased = raw squared, halfway
            // through the time the board has turned only a quarter of the way, 90 degrees.
            float totalAngle = 360f * Mathf.Max(0.1f, bonusSpinTurns) * sign;
            // Scale runs from the board's current x scale to bonusSpinMinScale, applied uniformly
            // to all axes.
            float fromScale = boardRect.localScale.x;

            if (teleportSound != null && numberMatrixGame != null && numberMatrixGame.audio != null)
            {
                numberMatrixGame.audio.PlaySfxNoDedup(teleportSound);
            }

            TeleportSwirlOverlay swirl = clockwise ? EnsureTeleportSwirlOverlay() : null;

            float t = 0f;
            while (t < duration)
            {
                t += GameClock.DeltaTime;
                float raw = Mathf.Clamp01(t / duration);
                float eased = raw * raw;
                boardRect.localRotation = Quaternion.Euler(0f, 0f, totalAngle * eased);
                boardRect.localScale = Vector3.one * Mathf.Lerp(fromScale, bonusSpinMinScale, eased);

                if (swirl != null)
                {
                    swirl.rect.localRotation = Quaternion.Euler(0f, 0f, -totalAngle * eased * 0.5f);
                    swirl.rect.localScale = Vector3.one * Mathf.Lerp(1.6f, 0.9f, eased);
                    Color baseColor = teleportOverlayColor;
                    // sin(raw * pi) is 0 at both ends and 1 halfway, so the swirl fades in and out
                    // within a single spin.
                    swirl.image.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * Mathf.Sin(raw * Mathf.PI));
                }

                yield return null;
            }

            boardRect.localRotation = Quaternion.identity;
            boardRect.localScale = Vector3.one * bonusSpinMinScale;
            if (clockwise && numberMatrixGame != null)
            {
                numberMatrixGame.SetBoardVisible(false);
            }

            if (swirl != null)
            {
                swirl.rect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns the swirl overlay, creating it under this screen the first time. The square's
        /// side is 1.5 times the larger screen side, 2880 for a 1920 by 1080 screen, so its corners
        /// stay off screen while it rotates. It is made the last sibling so it draws above the
        /// screen, and it ignores raycasts so clicks pass through. Returns null when this screen
        /// has no RectTransform.
        /// </summary>
        private TeleportSwirlOverlay EnsureTeleportSwirlOverlay()
        {
            if (_teleportSwirlOverlay != null && _teleportSwirlOverlay.rect != null)
            {
                _teleportSwirlOverlay.rect.gameObject.SetActive(true);
                _teleportSwirlOverlay.rect.SetAsLastSibling();
                return _teleportSwirlOverlay;
            }

            RectTransform screenRect = transform as RectTransform;
            if (screenRect == null)
            {
                return null;
            }

            GameObject go = new GameObject("TeleportSwirlOverlay", typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(screenRect, false);
            float side = Mathf.Max(screenRect.rect.width, screenRect.rect.height) * 1.5f;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(side, side);
            rect.SetAsLastSibling();

            Image image = go.AddComponent<Image>();
            image.sprite = BonusIdleAnimation.SwirlSprite();
            image.raycastTarget = false;
            image.color = new Color(teleportOverlayColor.r, teleportOverlayColor.g, teleportOverlayColor.b, 0f);

            _teleportSwirlOverlay = new TeleportSwirlOverlay { rect = rect, image = image };
            return _teleportSwirlOverlay;
        }

        /// <summary>
        /// The overlay's RectTransform and Image, kept together so the overlay can be reused.
        /// </summary>
        private class TeleportSwirlOverlay
        {
            public RectTransform rect;
            public Image image;
        }

        /// <summary>
        /// Intro lasts from Init or a new game until GameIntroSequenceBody ends. Playing allows the
        /// pause menu, hourglasses and the player's highlight. Outro is set when the game ends.
        /// </summary>
        private enum ScreenFlow
        {
            Intro,
            Playing,
            Outro
        }

        /// <summary>
        /// After a language change it updates the base texts and the game's UI and cell tooltips,
        /// and also reloads the opponent's speech set in the new language.
        /// </summary>
        protected override void RefreshLocalizedTexts()
        {
            base.RefreshLocalizedTexts();
            if (numberMatrixGame == null)
            {
                return;
            }
            numberMatrixGame.UpdateUI();
            numberMatrixGame.RefreshLocalizedCellTooltips();
            CpuOpponent opponent = CurrentOpponent;
            if (opponent != null && !string.IsNullOrEmpty(opponent.speechId))
            {
                numberMatrixGame.LoadSpeechFor(opponent.speechId, opponent.enemyGroupId, LocalizationManager.Instance.CurrentLanguage);
            }
        }

        /// <summary>
        /// Idea maps to the idea bubble; every other reaction shows the laugh.
        /// </summary>
        private void HandleCpuReaction(NumberMatrixGame.CpuReaction reaction)
        {
            if (cpuReactionBubble == null)
            {
                return;
            }
            cpuReactionBubble.Show(reaction == NumberMatrixGame.CpuReaction.Idea
                ? MelvaRex.UI.CpuReactionBubble.Kind.Idea
                : MelvaRex.UI.CpuReactionBubble.Kind.Laugh);
        }

        /// <summary>
        /// A draw shows no result bubble.
        /// </summary>
        private void HandleGameEndedCpuBubble(bool playerWon)
        {
            if (cpuReactionBubble == null || numberMatrixGame == null)
            {
                return;
            }

            if (numberMatrixGame.PlayerScore == numberMatrixGame.CpuScore)
            {
                return;
            }

            cpuReactionBubble.Show(playerWon ? MelvaRex.UI.CpuReactionBubble.Kind.PlayerWon : MelvaRex.UI.CpuReactionBubble.Kind.PlayerLost);
        }

        /// <summary>
        /// Removes any bubble left from the previous game.
        /// </summary>
        private void HandleNewGameCpuBubble()
        {
            if (cpuReactionBubble != null)
            {
                cpuReactionBubble.HideImmediate();
            }
        }

        /// <summary>
        /// Moves the player HUD one screen width left of its rest position and the CPU HUD one
        /// width right. Before layout the width can be zero, and 1920 is used then.
        /// </summary>
        private void PlaceHudsOffScreen()
        {
            float screenWidth = ((RectTransform)transform).rect.width;
            if (screenWidth <= 0f) screenWidth = 1920f;
            if (playerHudGroup != null)
            {
                playerHudGroup.anchoredPosition = _playerHudRestPos + new Vector2(-screenWidth, 0f);
            }
            if (cpuHudGroup != null)
            {
                cpuHudGroup.anchoredPosition = _cpuHudRestPos + new Vector2(screenWidth, 0f);
            }
        }

        /// <summary>
        /// Slides both HUD groups from off screen to their rest positions on an ease-out curve. At
        /// half the duration eased is 1 - 0.25 = 0.75, so three quarters of the distance is
        /// covered. The exact end positions are set after the loop.
        /// </summary>
        private IEnumerator ScreenEntranceSequenceRoutine()
        {
            Vector2 playerRest = _playerHudRestPos;
            Vector2 cpuRest = _cpuHudRestPos;
            float screenWidth = ((RectTransform)transform).rect.width;
            if (screenWidth <= 0f) screenWidth = 1920f;
            PlaceHudsOffScreen();

            float t = 0f;
            while (t < screenEntranceHudFlyDuration)
            {
                t += GameClock.DeltaTime;
                float raw = Mathf.Clamp01(t / screenEntranceHudFlyDuration);
                float eased = 1f - (1f - raw) * (1f - raw);
                if (playerHudGroup != null)
                {
                    playerHudGroup.anchoredPosition = Vector2.Lerp(playerRest + new Vector2(-screenWidth, 0f), playerRest, eased);
                }
                if (cpuHudGroup != null)
                {
                    cpuHudGroup.anchoredPosition = Vector2.Lerp(cpuRest + new Vector2(screenWidth, 0f), cpuRest, eased);
                }
                yield return null;
            }
            if (playerHudGroup != null)
            {
                playerHudGroup.anchoredPosition = playerRest;
            }
            if (cpuHudGroup != null)
            {
                cpuHudGroup.anchoredPosition = cpuRest;
            }
        }

        /// <summary>
        /// Removes every handler added by SubscribeGameEvents. With nothing subscribed it does
        /// nothing.
        /// </summary>
        private void Unsubscribe()
        {
            if (_subscribedGame != null)
            {
                _subscribedGame.OnNewGameStarted -= HandleNewGameStarted;
                _subscribedGame.OnGameEnded -= HandleGameEndedTurnOffHourglasses;
                _subscribedGame.OnGameOverRevealComplete -= HandleGameEnded;
                _subscribedGame.OnTurnChanged -= HandleTurnChanged;
                _subscribedGame.OnCellTaken -= HandleCellTakenForBlink;
                _subscribedGame.OnMoveHistoryChanged -= HandleMoveHistoryChanged;
                _subscribedGame.OnTestLevelFinished -= HandleTestLevelFinished;
                _subscribedGame.OnGameOverCleanup -= HandleGameOverCleanup;
                _subscribedGame.OnStoryRunFinished -= HandleStoryRunFinished;
                _subscribedGame.OnCpuReaction -= HandleCpuReaction;
                _subscribedGame.OnGameEnded -= HandleGameEndedCpuBubble;
                _subscribedGame.OnNewGameStarted -= HandleNewGameCpuBubble;
                _subscribedGame.OnTeleportTakenByPlayer -= HandleTeleportTakenByPlayer;
                _subscribedGame.OnReplayTeleportTaken -= HandleReplayTeleportTaken;
                _subscribedGame.OnReplayBonusSegmentEnded -= HandleReplayBonusSegmentEnded;
                _subscribedGame.OnFinalMoveChosen -= HandleFinalMoveChosen;
                _subscribedGame = null;
            }
        }

        /// <summary>
        /// Sets the portrait's Y rotation from the opponent and leaves X and Z as they are. Without
        /// an opponent, the dialogue portrait faces 0 degrees and the HUD portrait -180.
        /// </summary>
        private static void ApplyPortraitRotation(Image portraitImage, CpuOpponent opponent, bool inDialog)
        {
            if (portraitImage == null)
            {
                return;
            }

            float y = opponent != null
                ? (inDialog ? opponent.DialogPortraitRotationY : opponent.HudPortraitRotationY)
                : (inDialog ? 0f : -180f);
            Vector3 euler = portraitImage.rectTransform.localEulerAngles;
            portraitImage.rectTransform.localEulerAngles = new Vector3(euler.x, y, euler.z);
        }

        /// <summary>
        /// With no effect, the portrait simply gets the opponent's color (white without an
        /// opponent) and any FlashColor is turned off. With an effect, a FlashColor is added if
        /// needed and given that color as its rest color. Pulse selects pulse mode, and any other
        /// effect selects rainbow mode.
        /// </summary>
        private void ApplyPortraitEffect(Image portraitImage, CpuOpponent opponent)
        {
            if (portraitImage == null)
            {
                return;
            }

            Color rest = opponent != null ? opponent.portraitColor : Color.white;
            CpuOpponent.PortraitEffect effect = opponent != null ? opponent.portraitEffect : CpuOpponent.PortraitEffect.None;

            FlashColor flash = portraitImage.GetComponent<FlashColor>();
            if (effect == CpuOpponent.PortraitEffect.None)
            {
                portraitImage.color = rest;
                if (flash != null)
                {
                    flash.SetOff();
                }
                return;
            }

            if (flash == null)
            {
                flash = portraitImage.gameObject.AddComponent<FlashColor>();
            }
            flash.SetRestColor(rest);
            if (effect == CpuOpponent.PortraitEffect.Pulse)
            {
                flash.SetPulseMode();
            }
            else
            {
                flash.SetRainbowMode();
            }
        }

        /// <summary>
        /// The opponent must not be null; callers check first.
        /// </summary>
        private static string GetLocalizedOpponentName(CpuOpponent opponent)
        {
            return opponent.GetLocalizedName();
        }

        /// <summary>
        /// Applies everything that depends on the opponent: background, display name, ultimate
        /// setup, HUD portrait, speech set and music. Without an opponent the name is "CPU" and the
        /// difficulty is shown in the name, and the ultimate configuration is left as it was.
        /// </summary>
        private void ApplyOpponentVisual(CpuOpponent opponent)
        {
            MorphBackgroundToOpponent(opponent);

            if (numberMatrixGame != null)
            {
                numberMatrixGame.cpuDisplayName = opponent != null ? GetLocalizedOpponentName(opponent) : "CPU";
                if (opponent != null)
                {
                    numberMatrixGame.SetUltimateConfig(opponent.ultimateCooldownTurns, opponent.ultimateShuffleSound, opponent.ultimateIconSprite, opponent.useImmediately, opponent.ultimateName, opponent.ultimateId);
                }
                numberMatrixGame.showDifficultyInCpuName = opponent == null;
            }

            if (cpuHudPortrait != null)
            {
                Sprite portrait = opponent != null ? opponent.portrait : null;
                cpuHudPortrait.sprite = portrait;
                cpuHudPortrait.enabled = portrait != null;
            }
            ApplyPortraitEffect(cpuHudPortrait, opponent);
            ApplyPortraitRotation(cpuHudPortrait, opponent, false);

            if (numberMatrixGame != null && opponent != null && !string.IsNullOrEmpty(opponent.speechId))
            {
                numberMatrixGame.LoadSpeechFor(opponent.speechId, opponent.enemyGroupId, LocalizationManager.Instance.CurrentLanguage);
            }

            ApplyOpponentMusic(opponent);
        }

        /// <summary>
        /// Stops the music when there is no opponent or it has no speech id. Otherwise clips come
        /// from the Resources "Music/" folder named by musicId when set, else by speechId, then by
        /// enemyGroupId if it differs. The first clip found is played, and null is passed when none
        /// is found.
        /// </summary>
        private void ApplyOpponentMusic(CpuOpponent opponent)
        {
            if (opponent == null || string.IsNullOrEmpty(opponent.speechId))
            {
                ScreenMusicPlayer.Instance.Stop();
                return;
            }

            AudioClip[] candidates;
            if (!string.IsNullOrEmpty(opponent.musicId))
            {
                candidates = UnityEngine.Resources.LoadAll<AudioClip>("Music/" + opponent.musicId);
            }
            else
            {
                candidates = UnityEngine.Resources.LoadAll<AudioClip>("Music/" + opponent.speechId);
                if (candidates == null || candidates.Length == 0)
                {
                    if (!string.IsNullOrEmpty(opponent.enemyGroupId) && opponent.enemyGroupId != opponent.speechId)
                    {
                        candidates = UnityEngine.Resources.LoadAll<AudioClip>("Music/" + opponent.enemyGroupId);
                    }
                }
            }

            ScreenMusicPlayer.Instance.Play(candidates != null && candidates.Length > 0 ? candidates[0] : null);
        }

        private bool IsLevelChangeInsideGame => _previousOpponent != null;

        /// <summary>
        /// Returns a texture holding only the sprite's area, for the particle field. A sprite
        /// covering its whole texture gets that texture back directly. Otherwise the area is copied
        /// through a temporary RenderTexture into a new Texture2D, made non-readable after upload
        /// and cached per sprite until OnDestroy destroys it.
        /// </summary>
        private Texture ParticleTextureFor(Sprite sprite)
        {
            if (sprite == null)
            {
                return null;
            }

            Texture2D atlas = sprite.texture;
            Rect rect = sprite.rect;
            if (!sprite.packed && rect.x == 0f && rect.y == 0f && rect.width == atlas.width && rect.height == atlas.height)
            {
                return atlas;
            }

            Vector4 uv = DataUtility.GetOuterUV(sprite);
            if (uv.x == 0f && uv.y == 0f && uv.z == 1f && uv.w == 1f)
            {
                return atlas;
            }

            if (_particleSpriteTextures.TryGetValue(sprite, out var cached))
            {
                if (cached != null)
                {
                    return cached;
                }
            }

            // The size comes from the outer UV rectangle. UVs from (0.25, 0.5) to (0.5, 1.0) on a
            // 1024 by 1024 atlas give a 256 by 512 crop, and each side is at least 1 pixel.
            int width = Mathf.Max(1, Mathf.RoundToInt((uv.z - uv.x) * atlas.width));
            int height = Mathf.Max(1, Mathf.RoundToInt((uv.w - uv.y) * atlas.height));
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            try
            {
                // The scale and offset make the blit sample only that UV rectangle into the
                // target.
                Graphics.Blit(atlas, target, new Vector2(uv.z - uv.x, uv.w - uv.y), new Vector2(uv.x, uv.y));
                RenderTexture.active = target;
                Texture2D crop = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = sprite.name + "_Particle",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                crop.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                crop.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                _particleSpriteTextures[sprite] = crop;
                return crop;
            }
            finally
            {
                // The previously active RenderTexture is restored and the temporary one released
                // even if reading fails.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Sends the opponent's background to BackgroundMorph, and does nothing when no
        /// BackgroundMorph exists. The particle texture falls back from the opponent's cropped
        /// sprite to backgroundParticles, then to the texture already in the current field. Spin
        /// and rainbow follow the opponent's star behavior, and SpinAndRainbow enables both.
        /// Rainbow uses white at 200/255 alpha in place of backgroundParticlesTint.
        /// </summary>
        private void MorphBackgroundToOpponent(CpuOpponent opponent)
        {
            BackgroundMorph morph = BackgroundMorph.Instance;
            if (morph == null)
            {
                return;
            }

            Sprite sprite = opponent != null ? opponent.backgroundParticleSprite : null;
            CpuOpponent.StarBehavior behavior = opponent != null ? opponent.backgroundParticleBehavior : CpuOpponent.StarBehavior.None;
            Texture particles = ParticleTextureFor(sprite);
            if (particles == null)
            {
                particles = backgroundParticles;
            }
            if (particles == null)
            {
                particles = morph.CurrentField != null ? morph.CurrentField.CurrentTexture : null;
            }
            bool spin = behavior == CpuOpponent.StarBehavior.Spin || behavior == CpuOpponent.StarBehavior.SpinAndRainbow;
            bool rainbow = behavior == CpuOpponent.StarBehavior.Rainbow || behavior == CpuOpponent.StarBehavior.SpinAndRainbow;
            Color particleTint = rainbow ? new Color(1f, 1f, 1f, 200f / 255f) : backgroundParticlesTint;

            Color backgroundColor = opponent != null ? opponent.backgroundColor : defaultBackgroundColor;
            morph.Morph(particles, rainbow, spin, backgroundColor, particleTint);
        }

        /// <summary>
        /// Uses the same opponent lookup as everything else, so a pending replay shows its first
        /// opponent's background.
        /// </summary>
        public override void ApplyBackground()
        {
            MorphBackgroundToOpponent(CurrentOpponent);
        }

        /// <summary>
        /// Cropped particle textures per sprite. This screen owns them and destroys them in
        /// OnDestroy.
        /// </summary>
        private Dictionary<Sprite, Texture2D> _particleSpriteTextures = new Dictionary<Sprite, Texture2D>();

        /// <summary>
        /// Animates the score of whichever side _isPlayerTurn says moved. The player's side uses
        /// DisplayedPlayerScore and writes the signed delta into the blink text, so 12 before and
        /// 17 after shows "+5". Only one count-up runs at a time, so a new capture stops the
        /// previous one. The history panel is refreshed if it is open.
        /// </summary>
        private void HandleCellTakenForBlink(int row, int column)
        {
            if (numberMatrixGame == null)
            {
                return;
            }

            bool isPlayer = _isPlayerTurn;
            TextMeshProUGUI targetText = isPlayer ? playerScoreText : cpuScoreText;
            int newScore = isPlayer ? numberMatrixGame.DisplayedPlayerScore : numberMatrixGame.CpuScore;
            int oldScore = isPlayer ? _lastDisplayedPlayerScore : _lastDisplayedCpuScore;
            int delta = newScore - oldScore;
            if (isPlayer)
            {
                _lastDisplayedPlayerScore = newScore;
            }
            else
            {
                _lastDisplayedCpuScore = newScore;
            }

            if (playerScoreBlinkText != null && isPlayer)
            {
                playerScoreBlinkText.text = delta >= 0 ? "+" + delta : delta.ToString();
            }
            if (_scoreBlinkRoutine != null)
            {
                StopCoroutine(_scoreBlinkRoutine);
            }
            _scoreBlinkRoutine = StartCoroutine(ScoreCountUpRoutine(targetText, oldScore, newScore, isPlayer));

            if (historyPanel != null && historyPanel.activeSelf)
            {
                RefreshHistoryPanel();
            }
        }

        /// <summary>
        /// Counts the text from one score to another in at most ten steps of 0.06 game seconds,
        /// ending exactly on the target. From 12 to 17 it shows 13 to 17 in five steps; from 0 to
        /// 30 it moves in ten steps of 3; equal scores take one step. Each step plays a tick whose
        /// pitch rises 3 % per step, or falls when the score drops, so the fifth upward tick plays
        /// at 1.15.
        /// </summary>
        private IEnumerator ScoreCountUpRoutine(TextMeshProUGUI scoreText, int fromScore, int toScore, bool isPlayerBlink)
        {
            if (isPlayerBlink && playerScoreBlinkText != null)
            {
                playerScoreBlinkText.gameObject.SetActive(true);
            }

            int totalSteps = Mathf.Clamp(Mathf.Abs(toScore - fromScore), 1, 10);
            int direction = toScore >= fromScore ? 1 : -1;
            float stepDelay = 0.06f;
            for (int i = 1; i <= totalSteps; i++)
            {
                int shownScore = fromScore + Mathf.RoundToInt((toScore - fromScore) * ((float)i / totalSteps));
                if (scoreText != null)
                {
                    scoreText.text = shownScore.ToString();
                }
                if (sfxAudioSource != null && scoreTickSound != null)
                {
                    float tickPitch = 1f + (i * 0.03f * direction);
                    if (numberMatrixGame != null && numberMatrixGame.audio != null)
                    {
                        numberMatrixGame.audio.PlayOnExtraSfxSource(sfxAudioSource, scoreTickSound, tickPitch);
                    }
                    else
                    {
                        sfxAudioSource.pitch = tickPitch;
                        sfxAudioSource.PlayOneShot(scoreTickSound);
                    }
                }
                yield return new WaitForGameSeconds(stepDelay);
            }
            if (scoreText != null)
            {
                scoreText.text = toScore.ToString();
            }

            if (isPlayerBlink)
            {
                yield return new WaitForGameSeconds(scoreBlinkDuration);
                if (playerScoreBlinkText != null)
                {
                    playerScoreBlinkText.gameObject.SetActive(false);
                }
            }
        }

        private void HandleTestLevelFinished()
        {
        }

        /// <summary>
        /// Opponent used for visuals, dialogue and speech. It tries, in order, the replay level in
        /// progress, then the first level of a replay that is pending or being started (looked up
        /// by name), then the story manager's active level. Null when no manager exists or nothing
        /// matches.
        /// </summary>
        private CpuOpponent CurrentOpponent
        {
            get
            {
                if (_replayOpponent != null)
                {
                    return _replayOpponent;
                }
                ReplayData replay = PendingReplay ?? _replayBeingStarted;
                if (replay != null && replay.levelEntries != null && replay.levelEntries.Count > 0 && StoryModeManager.Instance != null)
                {
                    return StoryModeManager.Instance.FindOpponentByName(replay.levelEntries[0].opponentName);
                }
                if (StoryModeManager.Instance == null)
                {
                    return null;
                }
                return StoryModeManager.Instance.ActiveLevel?.opponent;
            }
        }

        /// <summary>
        /// After a test level, the HUD flies out, the screen fades and the level editor opens.
        /// Otherwise the game is told to skip its next HUD score reset.
        /// </summary>
        private void HandleGameOverCleanup(bool isTestLevel)
        {
            if (isTestLevel)
            {
                StartCoroutine(TestLevelExitCleanupRoutine());
            }
            else
            {
                if (numberMatrixGame != null)
                {
                    numberMatrixGame.SuppressNextHudScoreReset();
                }
            }
        }

        /// <summary>
        /// Destroys the textures created by ParticleTextureFor and removes the lifetime
        /// subscriptions made in Awake.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Texture2D generated in _particleSpriteTextures.Values)
            {
                if (generated != null)
                {
                    Destroy(generated);
                }
            }
            _particleSpriteTextures.Clear();

            if (_subscribedStoryModeManager != null)
            {
                _subscribedStoryModeManager.OnStoryRunEnded -= HandleStoryRunEnded;
            }
            if (numberMatrixGame != null)
            {
                numberMatrixGame.OnTotalScoreReadyForHud -= HandleTotalScoreReadyForHud;
                numberMatrixGame.OnBoardTransition -= HideBoardAttachments;
            }
        }

        /// <summary>
        /// Hides the cursor, axis arrows and mini-chat when the game signals a board transition;
        /// the next intro brings them back.
        /// </summary>
        private void HideBoardAttachments()
        {
            if (numberMatrixGame != null && numberMatrixGame.cursor != null)
            {
                numberMatrixGame.cursor.SetVisible(false);
            }
            if (gameCursor != null)
            {
                gameCursor.SetActive(false);
            }
            _axisArrowActive = false;
            if (axisArrowStart != null)
            {
                axisArrowStart.gameObject.SetActive(false);
            }
            if (axisArrowEnd != null)
            {
                axisArrowEnd.gameObject.SetActive(false);
            }
            if (miniChatText != null)
            {
                miniChatText.SetActive(false);
            }
        }

        /// <summary>
        /// Records the run result, and opens the signing panel only when the total would make it
        /// onto the current board. Otherwise nothing happens here, and HandleStoryRunFinished
        /// decides what follows.
        /// </summary>
        private void HandleStoryRunEnded(int totalScore, bool completedAll)
        {
            _lastStoryRunCompletedAll = completedAll;
            _pendingHiScoreTotal = totalScore;
            bool qualifies = HighScoreManager.Instance != null && HighScoreManager.Instance.WouldQualify(totalScore, CurrentHiScoreBoard);
            DebugUtils.Log("[GameScreen] Konec Story behu: soucet=" + totalScore + " completedAll=" + completedAll + " tabulka=" + CurrentHiScoreBoard + " kvalifikuje=" + qualifies);
            if (!qualifies)
            {
                return;
            }
            ShowHiScoreEntryPanel(totalScore);
        }

        /// <summary>
        /// Opens the signing panel for a total. It stores the total and marks this run id as
        /// handled so the fallback path does not show it again. It then clears the name and
        /// signature editor and flies the panel in. Outside play mode it does nothing.
        /// </summary>
        private void ShowHiScoreEntryPanel(int totalScore)
        {
            if (!Application.isPlaying)
            {
                return;
            }

            _pendingHiScoreTotal = totalScore;
            if (StoryModeManager.Instance != null)
            {
                _handledStoryRunId = StoryModeManager.Instance.LastRunId;
            }
            _hiScoreEntryPendingBeforeMenu = true;
            if (hiScoreEntryScoreLabel != null)
            {
                hiScoreEntryScoreLabel.text = LocalizationManager.Instance.Get("game.hiscore_entry_score",
                    ("total", totalScore.ToString()));
            }
            if (hiScoreEntryNameInput != null)
            {
                hiScoreEntryNameInput.text = "";
            }
            if (hiScoreSignatureEditor != null)
            {
                hiScoreSignatureEditor.Clear();
                hiScoreSignatureEditor.SetPreviewScore(totalScore, CurrentHiScoreBoard);
            }
            if (hiScoreSignatureEditor != null && hiScoreEntryConfirmButton != null)
            {
                // Removing before adding keeps exactly one subscription when the panel is shown
                // several times.
                hiScoreSignatureEditor.OnValidityChanged -= HandleSignatureValidityChanged;
                hiScoreSignatureEditor.OnValidityChanged += HandleSignatureValidityChanged;
                hiScoreEntryConfirmButton.interactable = hiScoreSignatureEditor.IsValid;
            }
            if (hiScoreEntryPanel != null)
            {
                hiScoreEntryPanel.SetActive(true);
                EnsureHiScoreFlyAnimator().PlayIn();
            }
        }

        /// <summary>
        /// Finds or adds the animator on the hi-score panel once; returns null when there is no
        /// panel.
        /// </summary>
        private MelvaRex.UI.Dialog.DialogFlyAnimator EnsureHiScoreFlyAnimator()
        {
            if (_hiScoreFlyAnimator == null && hiScoreEntryPanel != null)
            {
                _hiScoreFlyAnimator = hiScoreEntryPanel.GetComponent<MelvaRex.UI.Dialog.DialogFlyAnimator>();
                if (_hiScoreFlyAnimator == null)
                {
                    _hiScoreFlyAnimator = hiScoreEntryPanel.AddComponent<MelvaRex.UI.Dialog.DialogFlyAnimator>();
                }
            }
            return _hiScoreFlyAnimator;
        }

        /// <summary>
        /// NeverEnding mode has its own board. Every other mode, and the no-manager case, uses the
        /// Story board.
        /// </summary>
        private static HighScoreManager.Board CurrentHiScoreBoard =>
            StoryModeManager.Instance != null
            && StoryModeManager.Instance.CurrentMode == StoryModeManager.Mode.NeverEnding
                ? HighScoreManager.Board.NeverEnding
                : HighScoreManager.Board.Story;

        private void HandleSignatureValidityChanged(bool valid)
        {
            if (hiScoreEntryConfirmButton != null)
            {
                hiScoreEntryConfirmButton.interactable = valid;
            }
        }

        /// <summary>
        /// Stores the signed score with the last run's replay file name, records it in stats and
        /// invalidates the global cache. It then closes the panel, which navigates on. It is
        /// ignored when no entry is pending or the signature editor reports an invalid signature.
        /// </summary>
        private void HandleHiScoreEntryConfirm()
        {
            if (!_hiScoreEntryPendingBeforeMenu)
            {
                return;
            }
            if (hiScoreSignatureEditor != null && !hiScoreSignatureEditor.IsValid)
            {
                return;
            }
            string name = hiScoreSignatureEditor != null ? hiScoreSignatureEditor.Signature : SignatureFormat.Sanitize(hiScoreEntryNameInput != null ? hiScoreEntryNameInput.text : "");
            string replayFile = StoryModeManager.Instance != null ? StoryModeManager.Instance.LastRunReplayFileName : null;
            HighScoreManager.Instance.AddStoryRunScore(name, _pendingHiScoreTotal, CurrentHiScoreBoard, replayFile);
            GameStats.HiScoreSigned(CurrentHiScoreBoard.ToString(), _pendingHiScoreTotal, name);
            HighScoreManager.Instance.InvalidateGlobalCache();
            CloseHiScoreEntryPanel();
        }

        /// <summary>
        /// Asks before discarding the signature. Cursor controllers inside the panel that accept
        /// input are turned off while the question is open, and only those are turned back on
        /// afterwards. Confirming closes the panel without storing anything; declining leaves it
        /// open. A second call while the question is open does nothing.
        /// </summary>
        private void HandleHiScoreEntryCancel()
        {
            if (_hiScoreCancelDialog != null)
            {
                return;
            }
            List<MenuCursorController> paused = new List<MenuCursorController>();
            if (hiScoreEntryPanel != null)
            {
                foreach (MenuCursorController cursor in hiScoreEntryPanel.GetComponentsInChildren<MenuCursorController>())
                {
                    if (cursor.inputEnabled)
                    {
                        cursor.inputEnabled = false;
                        paused.Add(cursor);
                    }
                }
            }
            _hiScoreCancelDialog = DialogManager.Instance.ShowSystemYesNoDialog(
                LocalizationManager.Instance.Get("game.hiscore_cancel_confirm"),
                completed: (confirmed) =>
                {
                    _hiScoreCancelDialog = null;
                    foreach (MenuCursorController cursor in paused)
                    {
                        if (cursor != null)
                        {
                            cursor.inputEnabled = true;
                        }
                    }
                    if (confirmed)
                    {
                        CloseHiScoreEntryPanel();
                    }
                });
        }

        /// <summary>
        /// Clears the pending flag. After the fly-out finishes, it deactivates the panel and leaves
        /// the screen.
        /// </summary>
        private void CloseHiScoreEntryPanel()
        {
            _hiScoreEntryPendingBeforeMenu = false;
            if (hiScoreEntryPanel == null)
            {
                NavigateAfterStoryRunEnd();
                return;
            }
            EnsureHiScoreFlyAnimator().PlayOut(() =>
            {
                if (hiScoreEntryPanel != null)
                {
                    hiScoreEntryPanel.SetActive(false);
                }
                NavigateAfterStoryRunEnd();
            });
        }

        /// <summary>
        /// In the demo, a run that completed every level first shows the demo end dialog, and the
        /// menu opens from its callback. Otherwise the main menu opens directly with a fade.
        /// </summary>
        private void NavigateAfterStoryRunEnd()
        {
            if (MelvaRex.Init.IsDemoVersion && _lastStoryRunCompletedAll)
            {
                _lastStoryRunCompletedAll = false;
                DialogManager.Instance.ShowDemoEndDialog(() =>
                {
                    ScreenManager.Instance.SwitchScreen(Type.MAIN_MENU, ScreenManager.TransitionType.FADE);
                });
                return;
            }
            ScreenManager.Instance.SwitchScreen(Type.MAIN_MENU, ScreenManager.TransitionType.FADE);
        }

        /// <summary>
        /// Animates the total from the number currently shown (0 if the text is not a number) to
        /// the new total. The hi-score HUD follows only in a non-replay story run and only when the
        /// new total exceeds the value it shows; a total of 900 against a shown 1200 leaves it
        /// alone.
        /// </summary>
        private void HandleTotalScoreReadyForHud(int newTotal)
        {
            if (finalScoreText != null && finalScoreValueText != null)
            {
                finalScoreText.SetActive(true);
                int oldTotal = 0;
                int.TryParse(finalScoreValueText.text, out oldTotal);
                StartCoroutine(AnimateHudScoreCountUp(finalScoreValueText, oldTotal, newTotal));
            }

            if (hiScoreScoreText != null && hiScoreValueText != null && HudHiScoreRelevant)
            {
                int oldTotal = 0;
                int.TryParse(hiScoreValueText.text, out oldTotal);
                if (newTotal > oldTotal)
                {
                    hiScoreScoreText.SetActive(true);
                    StartCoroutine(AnimateHudScoreCountUp(hiScoreValueText, oldTotal, newTotal));
                }
            }
        }

        /// <summary>
        /// The local best is shown only during an active story run that is not a replay.
        /// </summary>
        private bool HudHiScoreRelevant =>
            StoryModeManager.Instance != null &&
            StoryModeManager.Instance.IsActive &&
            !(numberMatrixGame != null && numberMatrixGame.replayMode);

        /// <summary>
        /// Shows the highest non-placeholder local entry on the current board. When none applies,
        /// it shows 0 and hides the element.
        /// </summary>
        private void RefreshHudHiScore()
        {
            if (hiScoreScoreText == null || hiScoreValueText == null)
            {
                return;
            }

            int best = 0;
            if (HudHiScoreRelevant && HighScoreManager.Instance != null)
            {
                foreach (HighScoreManager.Entry entry in HighScoreManager.Instance.GetLocal(CurrentHiScoreBoard))
                {
                    if (!HighScoreManager.IsPlaceholder(entry) && entry.totalScore > best)
                    {
                        best = entry.totalScore;
                    }
                }
            }

            hiScoreValueText.text = best.ToString();
            hiScoreScoreText.SetActive(best > 0);
        }

        /// <summary>
        /// Counts a HUD text in at most 20 steps over about 0.6 game seconds. From 100 to 140 that
        /// is 20 steps of 2 at 0.03 s each; from 0 to 5 it is five steps of 0.12 s.
        /// </summary>
        private IEnumerator AnimateHudScoreCountUp(TMP_Text valueText, int from, int to)
        {
            int totalSteps = Mathf.Clamp(Mathf.Abs(to - from), 1, 20);
            float stepDelay = 0.6f / totalSteps;
            for (int i = 1; i <= totalSteps; i++)
            {
                int shown = from + Mathf.RoundToInt((to - from) * ((float)i / totalSteps));
                valueText.text = shown.ToString();
                yield return new WaitForGameSeconds(stepDelay);
            }
            valueText.text = to.ToString();
        }

        //* Rychlost hudby, kterou pauznuta hra zaparkuje v Options (at prepinani vypnuto/pomalu/normalne nezastavi hudbu). *//
        private float _musicSpeedBeforeOptions = -1f;

        /// <summary>
        /// While the options overlay is open, this screen does not take Back.
        /// </summary>
        protected override bool WantsBackButtonHandling => !_optionsOverlayOpen;

        /// <summary>
        /// Leaves the match: it removes the game handlers and switches screen with a fade. The
        /// fallback target is the level editor for a test level, the replay screen during a replay,
        /// and the main menu otherwise. TakeReturnTarget may replace it with a stored target.
        /// </summary>
        private void HandleBack()
        {
            Unsubscribe();
            Type fallback = StoryModeManager.Instance.IsTestLevelActive
                ? Type.LEVEL_EDITOR
                : numberMatrixGame != null && numberMatrixGame.replayMode ? Type.REPLAY : Type.MAIN_MENU;
            ScreenManager.Instance.SwitchScreen(ScreenManager.Instance.TakeReturnTarget(fallback), ScreenManager.TransitionType.FADE);
        }

        /// <summary>
        /// Back is handled in this order: an open hi-score panel asks to cancel, an open pause menu
        /// resumes, and a screen without a pause menu leaves at once. Otherwise the pause menu
        /// opens only in the Playing flow with no dialogue open. Restart is hidden in replays, the
        /// layout closes the gap and the game pauses.
        /// </summary>
        protected override void HandleBackButton()
        {
            if (hiScoreEntryPanel != null && hiScoreEntryPanel.activeSelf)
            {
                HandleHiScoreEntryCancel();
                return;
            }
            if (pauseMenuPanel != null && pauseMenuPanel.activeSelf)
            {
                HandleResumeButton();
                return;
            }
            if (pauseMenuPanel == null)
            {
                HandleBack();
                return;
            }
            if (_screenFlow != ScreenFlow.Playing)
            {
                return;
            }
            if (dialogueModalRoot != null && dialogueModalRoot.activeSelf)
            {
                return;
            }

            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayClick();
            }
            pauseMenuPanel.SetActive(true);
            if (pauseRestartButton != null)
            {
                pauseRestartButton.gameObject.SetActive(numberMatrixGame == null || !numberMatrixGame.replayMode);
            }
            LayoutPauseMenu();
            pauseMenuPanel.transform.SetAsLastSibling();
            SetGamePaused(true);
        }

        /// <summary>
        /// Closes the pause menu and unpauses; a replay that was paused on its own stays paused.
        /// </summary>
        private void HandleResumeButton()
        {
            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayClick();
            }
            if (pauseMenuPanel != null)
            {
                pauseMenuPanel.SetActive(false);
            }
            SetGamePaused(false);
        }

        /// <summary>
        /// Combines the menu pause with the replay player's own pause, so the clock, music and game
        /// audio stay paused while either holds. Resuming from the menu during a paused replay
        /// therefore keeps everything stopped.
        /// </summary>
        private void SetGamePaused(bool paused)
        {
            bool syncPaused = replayPlayer != null && replayPlayer.IsPlaying && replayPlayer.IsPaused;
            GameClock.SetPaused(paused || syncPaused);
            bool animationsPaused = paused || syncPaused;

            if (ScreenMusicPlayer.Instance != null)
            {
                bool musicPaused = animationsPaused;
                if (musicPaused)
                {
                    ScreenMusicPlayer.Instance.Pause();
                }
                else
                {
                    ScreenMusicPlayer.Instance.UnPause();
                }
            }

            if (numberMatrixGame != null && numberMatrixGame.audio != null)
            {
                numberMatrixGame.audio.SetGameAudioPaused(paused || syncPaused);
            }
        }

        /// <summary>
        /// Stacks the visible pause buttons without gaps. The first call records the first button's
        /// position, the spacing of the first two, and the parent box's size and position. Each
        /// hidden button removes one step: with a 90-unit step and restart hidden, the box loses 90
        /// in height and moves up 45. The visible buttons are placed 90 below the first rest
        /// position, plus 90 per row. The button list is fixed at the first call.
        /// </summary>
        private void LayoutPauseMenu()
        {
            if (pauseMenuPanel == null)
            {
                return;
            }

            if (_pauseButtons == null)
            {
                Button[] buttons = { pauseResumeButton, pauseRestartButton, pauseOptionsButton, pauseExitButton, pauseQuitButton };
                List<RectTransform> rects = new List<RectTransform>();
                foreach (Button button in buttons)
                {
                    if (button != null)
                    {
                        rects.Add((RectTransform)button.transform);
                    }
                }
                _pauseButtons = rects.ToArray();
                if (_pauseButtons.Length == 0)
                {
                    return;
                }
                _pauseFirstButtonRest = _pauseButtons[0].anchoredPosition;
                if (_pauseButtons.Length > 1)
                {
                    // The spacing is the distance between the first two buttons as laid out in the
                    // scene; with a single button the 90 default stays.
                    _pauseButtonStep = Mathf.Abs(_pauseButtons[0].anchoredPosition.y - _pauseButtons[1].anchoredPosition.y);
                }
                _pauseBox = _pauseButtons[0].parent as RectTransform;
                if (_pauseBox != null)
                {
                    _pauseBoxRestSize = _pauseBox.sizeDelta;
                    _pauseBoxRest = _pauseBox.anchoredPosition;
                }
            }

            int visible = 0;
            foreach (RectTransform button in _pauseButtons)
            {
                if (button != null && button.gameObject.activeSelf)
                {
                    visible++;
                }
            }
            float removedSpace = (_pauseButtons.Length - visible) * _pauseButtonStep;

            if (_pauseBox != null)
            {
                _pauseBox.sizeDelta = new Vector2(_pauseBoxRestSize.x, _pauseBoxRestSize.y - removedSpace);
                _pauseBox.anchoredPosition = new Vector2(_pauseBoxRest.x, _pauseBoxRest.y + removedSpace * 0.5f);
            }

            int row = 0;
            foreach (RectTransform button in _pauseButtons)
            {
                if (button == null || !button.gameObject.activeSelf)
                {
                    continue;
                }
                button.anchoredPosition = new Vector2(_pauseFirstButtonRest.x, _pauseFirstButtonRest.y - removedSpace - _pauseButtonStep * row);
                row++;
            }
        }
        /// <summary>
        /// Opens the main menu's options overlay over the paused match. It does nothing if no
        /// MainMenuScreen exists, including inactive ones. The current clock speed is parked, and
        /// the music runs unpaused at normal speed while the overlay is open.
        /// </summary>
        private void HandlePauseOptionsButton()
        {
            MainMenuScreen menu = UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>(FindObjectsInactive.Include);
            if (menu == null)
            {
                return;
            }
            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayClick();
            }
            if (pauseMenuPanel != null)
            {
                pauseMenuPanel.SetActive(false);
            }
            _optionsOverlayOpen = true;
            if (ScreenMusicPlayer.Instance != null)
            {
                _musicSpeedBeforeOptions = GameClock.Speed;
                ScreenMusicPlayer.Instance.SetSpeed(1f);
                ScreenMusicPlayer.Instance.UnPause();
            }
            menu.ShowOptionsOverlay(HandleOptionsOverlayClosed);
        }

        /// <summary>
        /// Returns from options. It restores the parked music speed if one was stored and pauses
        /// the music again if the game clock is still paused. It then reopens the pause menu on top
        /// and refreshes every text the language setting affects.
        /// </summary>
        private void HandleOptionsOverlayClosed()
        {
            _optionsOverlayOpen = false;
            if (ScreenMusicPlayer.Instance != null)
            {
                if (_musicSpeedBeforeOptions > 0f)
                {
                    ScreenMusicPlayer.Instance.SetSpeed(_musicSpeedBeforeOptions);
                }
                _musicSpeedBeforeOptions = -1f;
                if (GameClock.Paused)
                {
                    ScreenMusicPlayer.Instance.Pause();
                }
            }
            if (pauseMenuPanel != null)
            {
                pauseMenuPanel.SetActive(true);
                pauseMenuPanel.transform.SetAsLastSibling();
            }
            if (numberMatrixGame != null)
            {
                CpuOpponent opponent = CurrentOpponent;
                if (opponent != null)
                {
                    numberMatrixGame.cpuDisplayName = GetLocalizedOpponentName(opponent);
                }
                numberMatrixGame.RefreshCpuNameDisplay();
                numberMatrixGame.UpdateUI();
                RefreshLocalizedTexts();
            }
            if (historyPanel != null && historyPanel.activeSelf)
            {
                RefreshHistoryPanel();
            }
        }

        /// <summary>
        /// Asks for confirmation, with a message that depends on whether a story run is active,
        /// then restarts the level. It cancels an excursion, skips the next intro dialogue, returns
        /// the flow to Intro and restarts. In a story run the HUD total is reset to 0, so the next
        /// total count-up starts from zero.
        /// </summary>
        private void HandlePauseRestartButton()
        {
            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayClick();
            }
            // Read before the dialog opens, so the message and the later reset agree even if the
            // state changes in the meantime.
            bool storyRun = StoryModeManager.Instance.IsActive;
            ConfirmLeaveMatch(() =>
            {
                if (pauseMenuPanel != null)
                {
                    pauseMenuPanel.SetActive(false);
                }
                if (numberMatrixGame == null)
                {
                    return;
                }
                CancelBonusExcursion();
                _skipNextIntroDialogue = true;
                _screenFlow = ScreenFlow.Intro;
                numberMatrixGame.RestartCurrentLevel();
                if (storyRun)
                {
                    if (finalScoreValueText != null)
                    {
                        finalScoreValueText.text = "0";
                    }
                    RefreshHudHiScore();
                }
            }, storyRun ? "game.pause_restart_story_confirm" : "game.pause_restart_confirm");
        }

        /// <summary>
        /// Exit and Quit go through the same confirmation. Exit then leaves the screen as Back
        /// does, and Quit closes the application.
        /// </summary>
        private void HandlePauseExitButton()
        {
            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayClick();
            }
            ConfirmLeaveMatch(() =>
            {
                HandleBack();
            });
        }

        private void HandlePauseQuitButton()
        {
            if (UiSfx.Instance != null)
            {
                UiSfx.Instance.PlayClick();
            }
            ConfirmLeaveMatch(() =>
            {
                GameUtils.QuitApplication();
            });
        }

        /// <summary>
        /// True unless the match is a replay or a level-editor test; it chooses the warning about
        /// losing score.
        /// </summary>
        private bool MatchHasScoreAtStake =>
            (numberMatrixGame == null || !numberMatrixGame.replayMode)
            && (StoryModeManager.Instance == null || !StoryModeManager.Instance.IsTestLevelActive);

        /// <summary>
        /// Shows one yes/no dialog at a time and ignores a second request while one is open. The
        /// caller's message key wins; without one, the key depends on MatchHasScoreAtStake. On yes,
        /// the menu pause is lifted before the action runs.
        /// </summary>
        private void ConfirmLeaveMatch(System.Action onConfirmed, string messageKey = null)
        {
            if (_pauseConfirmDialog != null)
            {
                return;
            }

            string messageKeyResolved = messageKey ?? (MatchHasScoreAtStake ? "game.pause_leave_confirm" : "game.pause_leave_confirm_no_score");
            LocalizationManager localization = LocalizationManager.Instance;
            _pauseConfirmDialog = DialogManager.Instance.ShowSystemYesNoDialog(
                localization.Get(messageKeyResolved),
                completed: (confirmed) =>
                {
                    DialogManager.Instance.CloseDialog(_pauseConfirmDialog);
                    _pauseConfirmDialog = null;
                    if (confirmed)
                    {
                        SetGamePaused(false);
                        onConfirmed();
                    }
                }, title: localization.Get("game.pause_leave_title"));
        }

        [Tooltip("'?' tlacitko pod hracovym HUD - po kliknuti PREPINA viditelnost historyPanel (viz nize). NENI to modalni dialog - hrac muze dal normalne hrat/klikat i kdyz je panel otevreny.")]
        [SerializeField] private Button historyButton;
        [Tooltip("NEmodalni panel s historii tahu (viz NumberMatrixGame.MoveHistory) - schovany/zobrazeny prepinanim '?' tlacitkem, zobrazuje se POD nim. Ma vlastni scrollbar (viz historyScrollRect), zadna tlacitka/potvrzovani.")]
        [SerializeField] private GameObject historyPanel;
        [SerializeField] private TextMeshProUGUI historyContentText;
        [SerializeField] private ScrollRect historyScrollRect;
        [Tooltip("Jak dlouho historie tahu vyjizdi/zajizdi.")]
        [SerializeField] private float historySlideDuration = 0.3f;

        /// <summary>
        /// _historySlide is the slide progress from 0 (hidden) to 1 (shown). It survives reversals,
        /// so toggling mid-slide continues from where the panel is.
        /// </summary>
        private bool _historyRestCaptured;
        private Vector2 _historyRestPos;
        private bool _historyShown;
        private float _historySlide;
        private Coroutine _historySlideRoutine;

        /// <summary>
        /// Toggles the history panel and starts a slide in the new direction, stopping any slide
        /// already running. A panel found inactive counts as hidden, so the toggle then always
        /// opens it. Opening activates and fills the panel before it moves.
        /// </summary>
        private void HandleHistoryButton()
        {
            if (historyPanel == null)
            {
                return;
            }
            RectTransform rect = historyPanel.transform as RectTransform;
            if (!_historyRestCaptured && rect != null)
            {
                _historyRestPos = rect.anchoredPosition;
                _historyRestCaptured = true;
            }
            if (!historyPanel.activeSelf)
            {
                _historyShown = false;
                _historySlide = 0f;
            }
            _historyShown = !_historyShown;
            if (_historyShown)
            {
                historyPanel.SetActive(true);
                RefreshHistoryPanel();
            }
            if (_historySlideRoutine != null)
            {
                StopCoroutine(_historySlideRoutine);
            }
            _historySlideRoutine = StartCoroutine(HistorySlideRoutine(rect));
        }

        //* Stranka historie (PageUp/PageDown z klavesnice) o vysku viewportu - '85 %' drzi kus predchoziho radku, at neuteceeji z obrazu. *//
        private void ScrollHistoryPage(int direction)
        {
            // PageUp passes 1 and PageDown -1, and position 1 is the top. For content 1000 high in
            // a 400 viewport, the step is 400 * 0.85 / 600, about 0.57 of the scroll range.
            // Content that fits the viewport is not scrolled.
            if (historyScrollRect == null || historyScrollRect.content == null)
            {
                return;
            }
            RectTransform viewport = historyScrollRect.viewport != null ? historyScrollRect.viewport : (RectTransform)historyScrollRect.transform;
            float contentHeight = historyScrollRect.content.rect.height;
            float viewportHeight = viewport.rect.height;
            if (contentHeight <= viewportHeight)
            {
                return;
            }
            float step = viewportHeight * 0.85f / (contentHeight - viewportHeight);
            historyScrollRect.StopMovement();
            historyScrollRect.verticalNormalizedPosition = Mathf.Clamp01(historyScrollRect.verticalNormalizedPosition + direction * step);
        }

        /// <summary>
        /// Moves the slide progress toward 1 or 0 at a rate that covers the full range in
        /// historySlideDuration, on a cubic ease-out. The hidden offset is the panel width plus the
        /// rest x distance plus 200, to the left, so width 400 and rest x 50 give -650. After a
        /// slide-out the panel is deactivated.
        /// </summary>
        private IEnumerator HistorySlideRoutine(RectTransform rt)
        {
            float target = _historyShown ? 1f : 0f;
            float hiddenOffset = rt != null ? -(rt.rect.width + Mathf.Abs(_historyRestPos.x) + 200f) : 0f;
            while (!Mathf.Approximately(_historySlide, target))
            {
                _historySlide = Mathf.MoveTowards(_historySlide, target, Time.unscaledDeltaTime / Mathf.Max(0.01f, historySlideDuration));
                float eased = 1f - (1f - _historySlide) * (1f - _historySlide) * (1f - _historySlide);
                if (rt != null)
                {
                    rt.anchoredPosition = _historyRestPos + new Vector2(hiddenOffset * (1f - eased), 0f);
                }
                yield return null;
            }
            if (rt != null)
            {
                rt.anchoredPosition = _historyRestPos + new Vector2(hiddenOffset * (1f - target), 0f);
            }
            if (!_historyShown)
            {
                historyPanel.SetActive(false);
            }
            _historySlideRoutine = null;
        }

        /// <summary>
        /// Refreshes the text only while the panel is active.
        /// </summary>
        private void HandleMoveHistoryChanged()
        {
            if (historyPanel != null && historyPanel.activeSelf)
            {
                RefreshHistoryPanel();
            }
        }

        /// <summary>
        /// Writes the history newest first, one entry per line, or a localized empty message. The
        /// canvas is updated before scrolling, so the new content height is used when jumping to
        /// the top.
        /// </summary>
        private void RefreshHistoryPanel()
        {
            if (numberMatrixGame == null || historyContentText == null)
            {
                return;
            }

            LocalizationManager localization = LocalizationManager.Instance;
            IReadOnlyList<string> history = numberMatrixGame.MoveHistory;
            if (history.Count == 0)
            {
                historyContentText.text = localization.Get("game.history_empty");
                return;
            }

            StringBuilder builder = new StringBuilder();
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (i < history.Count - 1)
                {
                    builder.AppendLine();
                }
                builder.Append(history[i]);
            }
            historyContentText.text = builder.ToString();

            if (historyScrollRect != null)
            {
                Canvas.ForceUpdateCanvases();
                historyScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Durations of the HUD fly-out and of the fade used when leaving a test level.
        /// </summary>
        [SerializeField] private float testExitHudFlyOutDuration = 0.4f;
        [SerializeField] private float testExitFadeOutDuration = 0.3f;

        /// <summary>
        /// The HUD leaves first, then the screen fades to the overlay, and only then does the
        /// editor open.
        /// </summary>
        private IEnumerator TestLevelExitCleanupRoutine()
        {
            yield return HudFlyOutRoutine();
            yield return FadeOutBeforeExitRoutine();
            ScreenManager.Instance.SwitchScreen(Type.LEVEL_EDITOR, ScreenManager.TransitionType.FADE);
        }

        /// <summary>
        /// Reverse of the entrance: the HUD groups move one screen width outward on an ease-in
        /// curve and end exactly off screen. It also runs before a level change.
        /// </summary>
        private IEnumerator HudFlyOutRoutine()
        {
            Vector2 playerRest = _playerHudRestPos;
            Vector2 cpuRest = _cpuHudRestPos;
            float screenWidth = ((RectTransform)transform).rect.width;
            if (screenWidth <= 0f) screenWidth = 1920f;
            Vector2 playerOff = playerRest + new Vector2(-screenWidth, 0f);
            Vector2 cpuOff = cpuRest + new Vector2(screenWidth, 0f);

            float t = 0f;
            while (t < testExitHudFlyOutDuration)
            {
                t += GameClock.DeltaTime;
                float raw = Mathf.Clamp01(t / testExitHudFlyOutDuration);
                float eased = raw * raw;
                if (playerHudGroup != null) playerHudGroup.anchoredPosition = Vector2.Lerp(playerRest, playerOff, eased);
                if (cpuHudGroup != null) cpuHudGroup.anchoredPosition = Vector2.Lerp(cpuRest, cpuOff, eased);
                yield return null;
            }
            if (playerHudGroup != null) playerHudGroup.anchoredPosition = playerOff;
            if (cpuHudGroup != null) cpuHudGroup.anchoredPosition = cpuOff;
        }

        /// <summary>
        /// Fades in a child named "TransitionOverlay" of the parent canvas, linearly from alpha 0
        /// to 1, keeping its color. Without that object or its Image, nothing happens.
        /// </summary>
        private IEnumerator FadeOutBeforeExitRoutine()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            Transform overlayT = canvas != null ? canvas.transform.Find("TransitionOverlay") : null;
            if (overlayT == null) yield break;

            Image img = overlayT.GetComponent<Image>();
            if (img == null) yield break;

            overlayT.gameObject.SetActive(true);
            Color col = img.color;

            float t = 0f;
            while (t < testExitFadeOutDuration)
            {
                t += GameClock.DeltaTime;
                float raw = Mathf.Clamp01(t / testExitFadeOutDuration);
                col.a = raw;
                img.color = col;
                yield return null;
            }

            col.a = 1f;
            img.color = col;
        }

        /// <summary>
        /// Once the last move is chosen, the cursor and axis arrows are hidden.
        /// </summary>
        private void HandleFinalMoveChosen()
        {
            if (gameCursor != null)
            {
                gameCursor.SetActive(false);
            }
            _axisArrowActive = false;
            if (axisArrowStart != null)
            {
                axisArrowStart.gameObject.SetActive(false);
            }
            if (axisArrowEnd != null)
            {
                axisArrowEnd.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Moves the flow to Outro, which keeps the pause menu from opening, and turns off the
        /// hourglasses, cursor and arrows.
        /// </summary>
        private void HandleGameEndedTurnOffHourglasses(bool playerWon)
        {
            _screenFlow = ScreenFlow.Outro;
            if (playerHourglass != null) playerHourglass.SetActive(false);
            if (cpuHourglass != null) cpuHourglass.SetActive(false);
            if (gameCursor != null)
            {
                gameCursor.SetActive(false);
            }
            _axisArrowActive = false;
            if (axisArrowStart != null)
            {
                axisArrowStart.gameObject.SetActive(false);
            }
            if (axisArrowEnd != null)
            {
                axisArrowEnd.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The turn is always recorded, but the hourglasses show only while Playing. The intro's
        /// end calls this again with the starting side to light the right one.
        /// </summary>
        private void HandleTurnChanged(bool isPlayerTurn)
        {
            _isPlayerTurn = isPlayerTurn;
            if (_screenFlow != ScreenFlow.Playing)
            {
                if (playerHourglass != null) playerHourglass.SetActive(false);
                if (cpuHourglass != null) cpuHourglass.SetActive(false);
                return;
            }
            if (playerHourglass != null) playerHourglass.SetActive(isPlayerTurn);
            if (cpuHourglass != null) cpuHourglass.SetActive(!isPlayerTurn);
        }

        /// <summary>
        /// Each new game restarts the presentation: the flow goes back to Intro, the score
        /// baselines are refreshed, and the generation is bumped so an older intro still running
        /// stops. The board is hidden in the intro phase and the visual and dialogue routine
        /// starts. Ignored while the screen is inactive.
        /// </summary>
        private void HandleNewGameStarted()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            _screenFlow = ScreenFlow.Intro;
            _lastDisplayedPlayerScore = numberMatrixGame.DisplayedPlayerScore;
            _lastDisplayedCpuScore = numberMatrixGame.CpuScore;
            _introGeneration++;
            numberMatrixGame.EnterIntroPhase();
            numberMatrixGame.SetBoardVisible(false);
            if (playerHourglass != null) playerHourglass.SetActive(false);
            if (cpuHourglass != null) cpuHourglass.SetActive(false);
            CpuOpponent opponent = CurrentOpponent;
            bool isLevelAdvance = _previousOpponent != null;
            StartCoroutine(NewGameVisualAndDialogueRoutine(opponent, isLevelAdvance));
        }

        /// <summary>
        /// Generation counter for intros. Each routine remembers the value it started with and
        /// stops once the counter differs.
        /// </summary>
        private int _introGeneration;

        private bool IsStaleIntro(int generation)
        {
            return generation != _introGeneration;
        }

        /// <summary>
        /// On a level change, the HUD flies out, and the opponent visuals and HUD scores are
        /// swapped while it is away before it flies back. On a first game the visuals are swapped
        /// directly. Next, the opponent's intro dialogue is shown unless the last game was a draw
        /// or a skip was requested; otherwise, or when the dialogue has nothing to show, the intro
        /// is queued.
        /// </summary>
        private IEnumerator NewGameVisualAndDialogueRoutine(CpuOpponent opponent, bool isLevelAdvance)
        {
            int generation = _introGeneration;
            if (isLevelAdvance)
            {
                yield return HudFlyOutRoutine();
                if (IsStaleIntro(generation))
                {
                    yield break;
                }
                ApplyOpponentVisual(opponent);
                if (numberMatrixGame != null)
                {
                    numberMatrixGame.RefreshCpuNameDisplay();
                    numberMatrixGame.RefreshHudScoresImmediate();
                }
                if (historyPanel != null && historyPanel.activeSelf)
                {
                    RefreshHistoryPanel();
                }
                yield return ScreenEntranceSequenceRoutine();
                if (IsStaleIntro(generation))
                {
                    yield break;
                }
            }
            else
            {
                ApplyOpponentVisual(opponent);
                if (numberMatrixGame != null)
                {
                    numberMatrixGame.RefreshCpuNameDisplay();
                }
                if (historyPanel != null && historyPanel.activeSelf)
                {
                    RefreshHistoryPanel();
                }
            }

            // Both flags are one-shot and are cleared here whichever way the choice goes.
            bool skipDialogue = _previousGameWasDraw || _skipNextIntroDialogue;
            _previousGameWasDraw = false;
            _skipNextIntroDialogue = false;
            if (!skipDialogue && opponent != null && opponent.introDialogue != null && opponent.introDialogue.Length > 0)
            {
                if (!ShowDialogue(GetLocalizedOpponentName(opponent), LocalizeDialogueLines(opponent, opponent.introDialogue, "intro"), "intro"))
                {
                    QueueGameIntro();
                }
            }
            else
            {
                QueueGameIntro();
            }
        }

        /// <summary>
        /// The generation at queue time travels with the action, so an intro queued before another
        /// new game stops as soon as it runs.
        /// </summary>
        private void QueueGameIntro()
        {
            int generation = _introGeneration;
            ActionManager.Instance.AddAction(new GameActionCoroutine(() => GameIntroSequenceRoutine(generation), "GameIntro"), IntroActionGroup);
        }

        /// <summary>
        /// Steps the intro body by hand and checks the generation between steps. Once it has gone
        /// stale, the banner is hidden and put back at rest, so an abandoned intro leaves nothing
        /// on screen.
        /// </summary>
        private IEnumerator GameIntroSequenceRoutine(int generation)
        {
            IEnumerator body = GameIntroSequenceBody();
            while (true)
            {
                if (IsStaleIntro(generation))
                {
                    if (letsPlayBanner != null)
                    {
                        letsPlayBanner.gameObject.SetActive(false);
                        letsPlayBanner.anchoredPosition = _letsPlayRestPos;
                    }
                    yield break;
                }
                if (!body.MoveNext())
                {
                    yield break;
                }
                yield return body.Current;
            }
        }

        /// <summary>
        /// Shows and grows the board, reveals the cursor, and plays the opening speech and banner.
        /// It then switches to Playing and reveals the player's controls. A Windmill intro spins
        /// the board down from 720 degrees; any other style flips it from 180 degrees around Y.
        /// With a 0.5 s duration, at 0.25 s eased is 0.75, giving scale 0.7625 and 180 degrees left
        /// to turn for Windmill.
        /// </summary>
        private IEnumerator GameIntroSequenceBody()
        {
            if (numberMatrixGame != null)
            {
                numberMatrixGame.SetBoardVisible(true);
            }
            // The return swirl flag is consumed here, so the swirl plays only for this intro.
            bool returnSwirl = _bonusReturnSwirl;
            _bonusReturnSwirl = false;

            RectTransform boardRect = numberMatrixGame != null ? numberMatrixGame.board : null;
            if (boardRect != null)
            {
                LevelData currentLevel = StoryModeManager.Instance.CurrentLevel;
                // A missing current level falls back to the Windmill style.
                LevelData.BoardIntroStyle style = currentLevel != null ? currentLevel.boardIntroStyle : LevelData.BoardIntroStyle.Windmill;
                TeleportSwirlOverlay swirl = returnSwirl ? EnsureTeleportSwirlOverlay() : null;
                float t = 0f;
                while (t < boardFadeInDuration)
                {
                    t += GameClock.DeltaTime;
                    float raw = Mathf.Clamp01(t / boardFadeInDuration);
                    float eased = 1f - (1f - raw) * (1f - raw);
                    boardRect.localScale = Vector3.one * Mathf.Lerp(0.05f, 1f, eased);
                    if (style == LevelData.BoardIntroStyle.Windmill)
                    {
                        boardRect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(720f, 0f, eased));
                    }
                    else
                    {
                        boardRect.localRotation = Quaternion.Euler(0f, Mathf.Lerp(180f, 0f, eased), 0f);
                    }

                    if (swirl != null)
                    {
                        // On return from a bonus level the swirl turns from -360 degrees to 0 and
                        // grows from 0.9 to 1.6, the reverse of the spin-out.
                        swirl.rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-360f, 0f, eased));
                        swirl.rect.localScale = Vector3.one * Mathf.Lerp(0.9f, 1.6f, eased);
                        Color baseColor = teleportOverlayColor;
                        swirl.image.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * Mathf.Sin(raw * Mathf.PI));
                    }
                    yield return null;
                }
                boardRect.localScale = Vector3.one;
                boardRect.localRotation = Quaternion.identity;
                if (swirl != null && swirl.rect != null)
                {
                    swirl.rect.gameObject.SetActive(false);
                }
            }

            if (numberMatrixGame != null && numberMatrixGame.cursor != null)
            {
                numberMatrixGame.cursor.SetVisible(true);
            }

            yield return new WaitForGameSeconds(0.25f);

            // Skipping the banner also skips the opening speech.
            bool skipBanner = _skipNextIntroBanner;
            _skipNextIntroBanner = false;
            if (numberMatrixGame != null && !skipBanner)
            {
                if (numberMatrixGame.bonusLevelMode)
                {
                    // A bonus level has no opponent to speak, so the fallback voice is loaded
                    // before the bonus line is played.
                    numberMatrixGame.EnsureBonusSpeech(bonusFallbackSpeechId, bonusFallbackEnemyGroupId, LocalizationManager.Instance.CurrentLanguage);
                    numberMatrixGame.PlayBonusSpeech();
                }
                else
                {
                    numberMatrixGame.PlayLetsPlaySpeech();
                }
            }

            if (letsPlayBanner != null && !skipBanner)
            {
                Vector2 restPos = _letsPlayRestPos;
                letsPlayBanner.anchoredPosition = restPos;
                float parentWidth = ((RectTransform)letsPlayBanner.parent).rect.width;
                Vector2 fromLeft = restPos + new Vector2(-parentWidth, 0f);
                Vector2 toRight = restPos + new Vector2(parentWidth, 0f);
                ApplyLetsPlayBannerSprite(numberMatrixGame != null && numberMatrixGame.bonusLevelMode);
                letsPlayBanner.gameObject.SetActive(true);
                letsPlayBanner.localScale = Vector3.one;

                float t = 0f;
                // Any key in the game context cuts the slide-in and the hold short.
                while (t < letsPlayFadeDuration && !IsSkipRequested())
                {
                    t += GameClock.DeltaTime;
                    float raw = Mathf.Clamp01(t / letsPlayFadeDuration);
                    float eased = 1f - (1f - raw) * (1f - raw);
                    letsPlayBanner.anchoredPosition = Vector2.Lerp(fromLeft, restPos, eased);
                    yield return null;
                }
                if (!IsSkipRequested())
                {
                    letsPlayBanner.anchoredPosition = restPos;
                    float holdElapsed = 0f;
                    while (holdElapsed < letsPlayHoldDuration && !IsSkipRequested())
                    {
                        holdElapsed += GameClock.DeltaTime;
                        yield return null;
                    }
                }

                bool skipped = IsSkipRequested();
                Vector2 flyOutStart = letsPlayBanner.anchoredPosition;
                // A skip shortens the fly-out to 35 % of the slide time: 0.14 s with the default
                // 0.4.
                float flyOutDuration = skipped ? letsPlayFadeDuration * 0.35f : letsPlayFadeDuration;
                t = 0f;
                while (t < flyOutDuration)
                {
                    t += GameClock.DeltaTime;
                    float raw = Mathf.Clamp01(t / flyOutDuration);
                    float eased = raw * raw;
                    letsPlayBanner.anchoredPosition = Vector2.Lerp(flyOutStart, toRight, eased);
                    yield return null;
                }
                letsPlayBanner.gameObject.SetActive(false);
                letsPlayBanner.anchoredPosition = restPos;
            }

            // Play starts only here, after the banner. The flow becomes Playing, the hourglasses
            // follow the starting side, the arrows and mini-chat are enabled and the game resumes.
            _screenFlow = ScreenFlow.Playing;
            if (numberMatrixGame != null)
            {
                HandleTurnChanged(numberMatrixGame.StartIsPlayer);
            }
            _axisArrowActive = true;
            if (miniChatText != null)
            {
                miniChatText.gameObject.SetActive(true);
            }
            RefreshAxisArrow();
            if (numberMatrixGame != null)
            {
                numberMatrixGame.ResumeFromPause();
            }
            yield return FadeInGameplayCursorRoutine();
        }

        /// <summary>
        /// Activates the cursor and both arrows and fades their CanvasGroups from 0 to 1 together.
        /// An object without a CanvasGroup appears at once.
        /// </summary>
        private IEnumerator FadeInGameplayCursorRoutine()
        {
            List<CanvasGroup> groups = new List<CanvasGroup>();
            if (gameCursor != null)
            {
                gameCursor.SetActive(true);
                CanvasGroup cg = gameCursor.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = 0f;
                    groups.Add(cg);
                }
            }
            if (axisArrowStart != null)
            {
                axisArrowStart.gameObject.SetActive(true);
                CanvasGroup ag = axisArrowStart.GetComponent<CanvasGroup>();
                if (ag != null)
                {
                    ag.alpha = 0f;
                    groups.Add(ag);
                }
            }
            if (axisArrowEnd != null)
            {
                axisArrowEnd.gameObject.SetActive(true);
                CanvasGroup ag = axisArrowEnd.GetComponent<CanvasGroup>();
                if (ag != null)
                {
                    ag.alpha = 0f;
                    groups.Add(ag);
                }
            }

            float t = 0f;
            while (t < gameplayRevealFadeDuration)
            {
                t += GameClock.DeltaTime;
                float alpha = Mathf.Clamp01(t / gameplayRevealFadeDuration);
                foreach (CanvasGroup group in groups)
                {
                    group.alpha = alpha;
                }
                yield return null;
            }
            foreach (CanvasGroup group in groups)
            {
                group.alpha = 1f;
            }
        }

        /// <summary>
        /// Puts one arrow at each end of the cursor's row when the player plays horizontally, or of
        /// its column otherwise, narrowed to the active range when the game reports one. For a 500
        /// by 500 board with 50-unit cells and 5 spacing (step 55), cursor row 2 gives y = 250 - 25
        /// - 110 = 115. Active columns 1 to 3 put the edges at -195 and -35. Each arrow sits 16
        /// units outside its edge and bounces toward the board.
        /// </summary>
        private void RefreshAxisArrow()
        {
            if (axisArrowStart == null || axisArrowEnd == null || numberMatrixGame == null || numberMatrixGame.board == null)
            {
                return;
            }
            if (!_axisArrowActive)
            {
                return;
            }

            bool visible = PlayerHighlightVisible;
            axisArrowStart.gameObject.SetActive(visible);
            axisArrowEnd.gameObject.SetActive(visible);
            if (!visible)
            {
                return;
            }

            Image startImage = axisArrowStart.GetComponent<Image>();
            Image endImage = axisArrowEnd.GetComponent<Image>();
            if (startImage != null)
            {
                startImage.color = playerColor;
            }
            if (endImage != null)
            {
                endImage.color = playerColor;
            }

            float halfWidth = numberMatrixGame.board.rect.width * 0.5f;
            float halfHeight = numberMatrixGame.board.rect.height * 0.5f;
            float stepX = numberMatrixGame.cellSize.x + numberMatrixGame.cellSpacing.x;
            float stepY = numberMatrixGame.cellSize.y + numberMatrixGame.cellSpacing.y;
            // (sin + 1) / 2 maps the sine into 0..1, so the bounce runs from 0 up to the full
            // distance.
            float bounce = (Mathf.Sin(GameClock.Time * axisArrowBounceSpeed) + 1f) * 0.5f * axisArrowBounceDistance;
            float margin = 16f;

            if (numberMatrixGame.StartPlayerHorizontal)
            {
                float y = halfHeight - numberMatrixGame.cellSize.y * 0.5f - numberMatrixGame.CursorRow * stepY;
                float left = -halfWidth;
                float right = halfWidth;
                if (numberMatrixGame.TryGetActiveRangeBounds(out int firstColumn, out int lastColumn))
                {
                    left = -halfWidth + firstColumn * stepX;
                    right = -halfWidth + numberMatrixGame.cellSize.x + lastColumn * stepX;
                }
                axisArrowStart.anchoredPosition = new Vector2(left - margin + bounce, y);
                // These rotations point the arrows at the line: -90 and 90 for a row, 180 and 0
                // for a column.
                axisArrowStart.localEulerAngles = new Vector3(0f, 0f, -90f);
                axisArrowEnd.anchoredPosition = new Vector2(right + margin - bounce, y);
                axisArrowEnd.localEulerAngles = new Vector3(0f, 0f, 90f);
                return;
            }

            float x = -halfWidth + numberMatrixGame.cellSize.x * 0.5f + numberMatrixGame.CursorColumn * stepX;
            float top = halfHeight;
            float bottom = -halfHeight;
            if (numberMatrixGame.TryGetActiveRangeBounds(out int firstRow, out int lastRow))
            {
                top = halfHeight - firstRow * stepY;
                bottom = halfHeight - numberMatrixGame.cellSize.y - lastRow * stepY;
            }
            axisArrowStart.anchoredPosition = new Vector2(x, top + margin - bounce);
            axisArrowStart.localEulerAngles = new Vector3(0f, 0f, 180f);
            axisArrowEnd.anchoredPosition = new Vector2(x, bottom - margin + bounce);
            axisArrowEnd.localEulerAngles = new Vector3(0f, 0f, 0f);
        }

        /// <summary>
        /// Runs after the game-over reveal. It records the opponent so the next game counts as a
        /// level change, and marks a draw so the next intro dialogue is skipped. It picks the draw,
        /// win or lose lines and raises outroDialogueShowing before showing them under the matching
        /// speech key. Without an opponent, nothing is shown.
        /// </summary>
        private void HandleGameEnded(bool playerWon)
        {
            CpuOpponent opponent = CurrentOpponent;
            _previousOpponent = opponent;
            if (opponent == null)
            {
                return;
            }

            bool draw = numberMatrixGame != null && numberMatrixGame.PlayerScore == numberMatrixGame.CpuScore;
            _previousGameWasDraw = draw;
            string[] lines;
            if (draw)
            {
                lines = opponent.outroDialogueOnDraw;
            }
            else
            {
                lines = playerWon ? WinLinesFor(opponent) : opponent.outroDialogueOnLose;
            }

            if (lines != null && lines.Length > 0)
            {
                if (numberMatrixGame != null)
                {
                    numberMatrixGame.outroDialogueShowing = true;
                }
                string speechKey = draw ? "draw" : playerWon ? "win" : "lose";
                ShowDialogue(GetLocalizedOpponentName(opponent), LocalizeDialogueLines(opponent, lines, speechKey), speechKey);
            }
        }

        /// <summary>
        /// Drops the last winLinesOnlyWhenGrantingUltimate win lines unless the opponent will grant
        /// the ultimate. With five lines and a count of 2, the first three remain. A count larger
        /// than the array leaves an empty array.
        /// </summary>
        private static string[] WinLinesFor(CpuOpponent opponent)
        {
            string[] lines = opponent.outroDialogueOnWin;
            int ultimateOnlyLines = opponent.winLinesOnlyWhenGrantingUltimate;
            if (lines == null || ultimateOnlyLines <= 0)
            {
                return lines;
            }
            if (opponent.WillGrantUltimateToPlayer())
            {
                return lines;
            }
            int keep = Mathf.Max(0, lines.Length - ultimateOnlyLines);
            string[] trimmed = new string[keep];
            Array.Copy(lines, trimmed, keep);
            return trimmed;
        }

        /// <summary>
        /// Null lines or a missing opponent are passed through unchanged.
        /// </summary>
        private string[] LocalizeDialogueLines(CpuOpponent opponent, string[] rawLines, string tag)
        {
            if (rawLines == null || opponent == null)
            {
                return rawLines;
            }
            return opponent.GetLocalizedLines(rawLines, tag);
        }

        /// <summary>
        /// Opens the dialogue modal with the opponent's portrait and the given parts. Empty parts
        /// are dropped. If none remain, or the modal is not assigned, it returns false and the
        /// caller moves on without a dialogue. On success it fades the backdrop in, slides the
        /// bubble up and hides the mini-chat, cursor and arrows. It then shows the first part and
        /// starts auto-advance when that is enabled.
        /// </summary>
        private bool ShowDialogue(string name, string[] parts, string speechKey)
        {
            if (dialogueModalRoot == null || dialogueBubble == null || parts == null || parts.Length == 0)
            {
                return false;
            }

            _dialogueSpeechKey = speechKey;
            _dialoguePartIndex = 0;
            _dialogueQueue.Clear();
            foreach (string part in parts)
            {
                if (!string.IsNullOrEmpty(part))
                {
                    _dialogueQueue.Enqueue(part);
                }
            }
            if (_dialogueQueue.Count == 0)
            {
                return false;
            }

            if (dialogueNameText != null)
            {
                dialogueNameText.text = name;
            }
            CpuOpponent opponent = CurrentOpponent;
            if (dialoguePortrait != null)
            {
                Sprite portrait = opponent != null ? opponent.portrait : null;
                dialoguePortrait.sprite = portrait;
                dialoguePortrait.enabled = portrait != null;
            }
            ApplyPortraitEffect(dialoguePortrait, opponent);
            ApplyPortraitRotation(dialoguePortrait, opponent, true);

            dialogueModalRoot.SetActive(true);
            if (dialogueBackdropFade != null)
            {
                dialogueBackdropFade.alpha = 0f;
            }
            StartCoroutine(FadeDialogueBackdropRoutine(1f));
            StartCoroutine(SlideDialogueUpRoutine());

            if (miniChatText != null)
            {
                miniChatText.gameObject.SetActive(false);
            }
            if (gameCursor != null)
            {
                gameCursor.SetActive(false);
            }
            _axisArrowActive = false;
            if (axisArrowStart != null)
            {
                axisArrowStart.gameObject.SetActive(false);
            }
            if (axisArrowEnd != null)
            {
                axisArrowEnd.gameObject.SetActive(false);
            }

            ShowNextDialogueMessage();
            StartReplayDialogueAutoAdvance();
            return true;
        }

        /// <summary>
        /// Fades from the current alpha, so a fade-out started during a fade-in begins from
        /// wherever that one reached.
        /// </summary>
        private IEnumerator FadeDialogueBackdropRoutine(float targetAlpha)
        {
            if (dialogueBackdropFade == null)
            {
                yield break;
            }
            float start = dialogueBackdropFade.alpha;
            float t = 0f;
            while (t < dialogueBackdropFadeDuration)
            {
                t += GameClock.DeltaTime;
                dialogueBackdropFade.alpha = Mathf.Lerp(start, targetAlpha, Mathf.Clamp01(t / dialogueBackdropFadeDuration));
                yield return null;
            }
            dialogueBackdropFade.alpha = targetAlpha;
        }

        /// <summary>
        /// Plays the recorded line for one dialogue part and returns the clip. It returns null when
        /// there is no key, no opponent, no speech id or no file. File names follow
        /// dialog_{key}_{part}, e.g. dialog_intro_1 for the first intro part.
        /// </summary>
        private AudioClip PlayDialogueSpeech(string speechKey, int partIndex)
        {
            if (string.IsNullOrEmpty(speechKey) || numberMatrixGame == null)
            {
                return null;
            }
            CpuOpponent opponent = CurrentOpponent;
            if (opponent == null || string.IsNullOrEmpty(opponent.speechId))
            {
                return null;
            }

            string language = LocalizationManager.Instance.CurrentLanguage;
            string fileName = string.Format("dialog_{0}_{1}", speechKey, partIndex);
            AudioClip clip = LoadSpeechClipWithFallback(language, opponent.speechId, opponent.enemyGroupId, fileName);
            if (clip != null)
            {
                numberMatrixGame.PlaySpeech(clip);
            }
            return clip;
        }

        /// <summary>
        /// Looks in four places for a speech clip and stops at the first hit. It tries the current
        /// language under the speech id, then English under the speech id, then the current
        /// language and English under the enemy group when that differs from the speech id. When
        /// the language is already "en", the English retries are skipped.
        /// </summary>
        private AudioClip LoadSpeechClipWithFallback(string lang, string speechId, string enemyGroupId, string fileName)
        {
            AudioClip clip = UnityEngine.Resources.Load<AudioClip>("Speech/" + lang + "/" + speechId + "/" + fileName);
            if (clip != null)
            {
                return clip;
            }
            if (lang != "en")
            {
                clip = UnityEngine.Resources.Load<AudioClip>("Speech/en/" + speechId + "/" + fileName);
                if (clip != null)
                {
                    return clip;
                }
            }
            if (!string.IsNullOrEmpty(enemyGroupId) && enemyGroupId != speechId)
            {
                clip = UnityEngine.Resources.Load<AudioClip>("Speech/" + lang + "/" + enemyGroupId + "/" + fileName);
                if (clip != null)
                {
                    return clip;
                }
                if (lang != "en")
                {
                    clip = UnityEngine.Resources.Load<AudioClip>("Speech/en/" + enemyGroupId + "/" + fileName);
                    if (clip != null)
                    {
                        return clip;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the bubble 600 units below its rest position and eases it up over
        /// screenEntranceDialogSlideDuration.
        /// </summary>
        private IEnumerator SlideDialogueUpRoutine()
        {
            if (dialogueBubble == null)
            {
                yield break;
            }
            RectTransform rect = dialogueBubble.GetComponent<RectTransform>();
            Vector2 rest = _dialogueBubbleRestPos;
            Vector2 below = rest + new Vector2(0f, -600f);
            rect.anchoredPosition = below;
            float t = 0f;
            while (t < screenEntranceDialogSlideDuration)
            {
                t += GameClock.DeltaTime;
                float raw = Mathf.Clamp01(t / screenEntranceDialogSlideDuration);
                float eased = 1f - (1f - raw) * (1f - raw);
                rect.anchoredPosition = Vector2.Lerp(below, rest, eased);
                yield return null;
            }
            rect.anchoredPosition = rest;
        }

        /// <summary>
        /// Any bound key in the game context counts as a skip.
        /// </summary>
        private bool IsSkipRequested()
        {
            return KeyBinds.AnyPressed(KeyBinds.InputContext.Game);
        }

        /// <summary>
        /// In replays the dialogue ignores clicks and keys and advances on its own.
        /// </summary>
        private bool DialogueTakesPlayerInput => numberMatrixGame == null || !numberMatrixGame.replayMode;

        private void HandleDialogueInput()
        {
            if (!DialogueTakesPlayerInput)
            {
                return;
            }
            HandleDialogueClick();
        }

        /// <summary>
        /// Each click does one of three things, checked in order: it reveals the rest of a message
        /// still typing, shows the next queued part, or closes the dialogue. Every click first
        /// restarts the click sound.
        /// </summary>
        private void HandleDialogueClick()
        {
            if (sfxAudioSource != null && dialogueClickSound != null)
            {
                sfxAudioSource.Stop();
                if (numberMatrixGame != null && numberMatrixGame.audio != null)
                {
                    numberMatrixGame.audio.PlayOnExtraSfxSource(sfxAudioSource, dialogueClickSound, 1f);
                }
                else
                {
                    sfxAudioSource.pitch = 1f;
                    sfxAudioSource.PlayOneShot(dialogueClickSound);
                }
            }

            // Fewer visible characters than the text contains means the typewriter is still
            // running.
            if (dialogueBodyText != null && dialogueBodyText.maxVisibleCharacters < dialogueBodyText.textInfo.characterCount)
            {
                if (_typewriterRoutine != null)
                {
                    StopCoroutine(_typewriterRoutine);
                }
                dialogueBodyText.maxVisibleCharacters = dialogueBodyText.textInfo.characterCount;
                _dialogueTextComplete = true;
                return;
            }

            if (_dialogueQueue.Count > 0)
            {
                ShowNextDialogueMessage();
                return;
            }

            StartCoroutine(SlideDialogueDownThenHideRoutine());
        }

        /// <summary>
        /// Starts the backdrop fade-out and slides the bubble down on an ease-in curve. It then
        /// puts the bubble back at its rest position, out of sight, and closes the dialogue.
        /// </summary>
        private IEnumerator SlideDialogueDownThenHideRoutine()
        {
            StartCoroutine(FadeDialogueBackdropRoutine(0f));
            if (dialogueBubble != null)
            {
                RectTransform rect = dialogueBubble.GetComponent<RectTransform>();
                Vector2 rest = _dialogueBubbleRestPos;
                rect.anchoredPosition = rest;
                Vector2 below = rest + new Vector2(0f, -600f);
                float t = 0f;
                while (t < screenEntranceDialogSlideDuration)
                {
                    t += GameClock.DeltaTime;
                    float raw = Mathf.Clamp01(t / screenEntranceDialogSlideDuration);
                    float eased = raw * raw;
                    rect.anchoredPosition = Vector2.Lerp(rest, below, eased);
                    yield return null;
                }
                rect.anchoredPosition = rest;
            }
            HideDialogue();
        }

        /// <summary>
        /// Reveals a message one character at a time, or all at once when the instant-text setting
        /// is on. The duration is the shorter of the speech clip and the per-character time, but
        /// never below the minimum. So 50 characters with a 3 s clip take min(3, 1.5) = 1.5 s, and
        /// 10 characters without a clip take 0.4 s instead of 0.3 s.
        /// </summary>
        private IEnumerator AnimateTypewriter(TMP_Text text, string message, AudioClip speechClip)
        {
            text.text = message;
            text.ForceMeshUpdate();
            int totalChars = text.textInfo.characterCount;
            text.maxVisibleCharacters = 0;
            if (totalChars <= 0)
            {
                yield break;
            }

            if (PersistenceManager.Instance != null && PersistenceManager.Instance.Model.SETTINGS_DIALOG_INSTANT_TEXT)
            {
                text.maxVisibleCharacters = totalChars;
                _dialogueTextComplete = true;
                yield break;
            }

            float duration = speechClip != null
                ? Mathf.Min(speechClip.length, totalChars * typewriterFallbackSecondsPerChar)
                : totalChars * typewriterFallbackSecondsPerChar;
            duration = Mathf.Max(duration, typewriterMinDuration);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += GameClock.DeltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                // Flooring keeps the count at or below the total until the loop ends and the full
                // text is set.
                text.maxVisibleCharacters = Mathf.FloorToInt(progress * totalChars);
                yield return null;
            }
            text.maxVisibleCharacters = totalChars;
            _dialogueTextComplete = true;
        }

        /// <summary>
        /// Shows the next queued part. The queue must not be empty, which ShowDialogue and
        /// HandleDialogueClick check beforehand. The part number is increased before the speech
        /// lookup, so the first part uses index 1. The speech length is stored for auto-advance,
        /// and any running typewriter and press-key routines are replaced. The icon stays hidden at
        /// its rest position until the new text is done.
        /// </summary>
        private void ShowNextDialogueMessage()
        {
            string message = _dialogueQueue.Dequeue();
            _dialoguePartIndex++;
            AudioClip speechClip = PlayDialogueSpeech(_dialogueSpeechKey, _dialoguePartIndex);
            _currentDialogueSpeechLength = speechClip != null ? speechClip.length : 0f;

            if (dialogueBodyText != null)
            {
                if (_typewriterRoutine != null)
                {
                    StopCoroutine(_typewriterRoutine);
                }
                _dialogueTextComplete = false;
                _typewriterRoutine = StartCoroutine(AnimateTypewriter(dialogueBodyText, message, speechClip));
            }
            else
            {
                _dialogueTextComplete = true;
            }

            if (_pressKeyRoutine != null)
            {
                StopCoroutine(_pressKeyRoutine);
            }
            if (pressKeyIcon != null)
            {
                pressKeyIcon.gameObject.SetActive(false);
                pressKeyIcon.anchoredPosition = _pressKeyRestPos;
            }
            _pressKeyRoutine = StartCoroutine(PressKeyShowAndBounceRoutine());
        }

        /// <summary>
        /// Waits for the text to finish and the show delay to pass, then bobs the icon for as long
        /// as it stays active. Nothing is shown during replays.
        /// </summary>
        private IEnumerator PressKeyShowAndBounceRoutine()
        {
            while (!_dialogueTextComplete)
            {
                yield return null;
            }
            yield return new WaitForGameSeconds(pressKeyShowDelay);
            if (pressKeyIcon == null)
            {
                yield break;
            }
            if (!DialogueTakesPlayerInput)
            {
                yield break;
            }

            pressKeyIcon.gameObject.SetActive(true);
            while (pressKeyIcon != null && pressKeyIcon.gameObject.activeSelf)
            {
                float offset = Mathf.Sin(GameClock.Time * pressKeyBounceSpeed) * pressKeyBounceDistance;
                pressKeyIcon.anchoredPosition = _pressKeyRestPos + new Vector2(0f, offset);
                yield return null;
            }
        }

        /// <summary>
        /// Closes the dialogue and stops its speech, icon and queue. If it was open during the
        /// Intro flow, the game intro is queued next. Otherwise, unless the game is over, the
        /// mini-chat and cursor come back. Clearing outroDialogueShowing also ends the wait in
        /// BonusOutroDialogueRoutine.
        /// </summary>
        private void HideDialogue()
        {
            bool wasShowing = dialogueModalRoot != null && dialogueModalRoot.activeSelf;
            if (numberMatrixGame != null)
            {
                numberMatrixGame.StopSpeech();
            }
            if (_pressKeyRoutine != null)
            {
                StopCoroutine(_pressKeyRoutine);
                _pressKeyRoutine = null;
            }
            if (pressKeyIcon != null)
            {
                pressKeyIcon.gameObject.SetActive(false);
            }
            _dialogueQueue.Clear();

            bool introDialogueClosed = wasShowing && _screenFlow == ScreenFlow.Intro;
            bool gameOver = numberMatrixGame != null && numberMatrixGame.IsGameOver;

            if (dialogueModalRoot != null)
            {
                dialogueModalRoot.SetActive(false);
            }
            if (numberMatrixGame != null)
            {
                numberMatrixGame.outroDialogueShowing = false;
            }

            if (!introDialogueClosed && !gameOver)
            {
                if (miniChatText != null)
                {
                    miniChatText.gameObject.SetActive(true);
                }
                if (gameCursor != null)
                {
                    gameCursor.SetActive(true);
                }
            }

            if (introDialogueClosed)
            {
                QueueGameIntro();
            }
        }

        /// <summary>
        /// Called by the replay player before it jumps to another level. It bumps the generation so
        /// queued or running intros stop, and empties the intro group as Clear does. It stops all
        /// coroutines and nulls their handles, since stopping does not reset the fields. Finally it
        /// resets the excursion and skip flags and hides every overlay, banner, game-over element
        /// and bubble.
        /// </summary>
        private void CancelReplayLevelPresentation()
        {
            _introGeneration++;
            for (int i = 0; i < 10; i++)
            {
                MelvaRex.Utils.Actions.Common.GameActions group = ActionManager.Instance.GetGameActions(IntroActionGroup);
                if (group == null)
                {
                    break;
                }
                group.queue.Clear();
                if (group.GetCurrentRootAction() == null)
                {
                    break;
                }
                ActionManager.Instance.Clear(IntroActionGroup);
            }

            StopAllCoroutines();
            CancelBonusExcursion();
            _pressKeyRoutine = null;
            _typewriterRoutine = null;
            _replayDialogueAutoRoutine = null;
            _scoreBlinkRoutine = null;
            _historySlideRoutine = null;
            _bonusExcursionRoutine = null;
            if (playerScoreBlinkText != null)
            {
                playerScoreBlinkText.gameObject.SetActive(false);
            }
            if (sfxAudioSource != null)
            {
                sfxAudioSource.Stop();
            }
            _dialogueQueue.Clear();
            _dialogueTextComplete = true;
            _currentDialogueSpeechLength = 0f;
            _axisArrowActive = false;
            _previousGameWasDraw = false;
            _skipNextIntroDialogue = false;
            _skipNextIntroBanner = false;
            _bonusReturnSwirl = false;
            _bonusExcursionRunning = false;

            if (dialogueModalRoot != null)
            {
                dialogueModalRoot.SetActive(false);
            }
            if (dialogueBackdropFade != null)
            {
                dialogueBackdropFade.alpha = 0f;
            }
            if (pressKeyIcon != null)
            {
                pressKeyIcon.gameObject.SetActive(false);
            }
            if (letsPlayBanner != null)
            {
                letsPlayBanner.gameObject.SetActive(false);
            }
            if (gameOverText != null) gameOverText.SetActive(false);
            if (messageWin != null) messageWin.SetActive(false);
            if (messageLose != null) messageLose.SetActive(false);
            if (messageDraw != null) messageDraw.SetActive(false);
            if (pressAnyKeyText != null) pressAnyKeyText.SetActive(false);
            if (gameOverRevealLine != null) gameOverRevealLine.SetActive(false);
            if (cpuReactionBubble != null)
            {
                cpuReactionBubble.HideImmediate();
            }
        }

        /// <summary>
        /// Prepares the screen for a replayed level. It drops the pending-start replay, looks the
        /// opponent up by name and sets the ultimate and bonus flags from the entry. A
        /// LevelContinuation segment gets the same skip flags and return swirl as the live return
        /// from a bonus level. The background, running total and hi-score HUD are updated; an
        /// unknown opponent only logs a warning.
        /// </summary>
        private void HandleReplayLevelStarted(ReplayLevelEntry entry)
        {
            _replayBeingStarted = null;
            if (entry == null)
            {
                return;
            }
            _replayOpponent = StoryModeManager.Instance != null
                ? StoryModeManager.Instance.FindOpponentByName(entry.opponentName)
                : null;
            if (numberMatrixGame != null)
            {
                numberMatrixGame.SetReplayPlayerHasUltimate(entry.playerHasUltimate);
            }
            if (numberMatrixGame != null)
            {
                numberMatrixGame.bonusLevelMode = entry.segment == ReplaySegment.BonusExcursion;
            }
            if (entry.segment == ReplaySegment.LevelContinuation)
            {
                _skipNextIntroDialogue = true;
                _skipNextIntroBanner = true;
                _bonusReturnSwirl = true;
            }
            if (_replayOpponent == null && !string.IsNullOrEmpty(entry.opponentName))
            {
                Debug.LogWarning("[GameScreen] Zaznam odkazuje na protivnika '" + entry.opponentName + "', ktereho uz hra nezna - prehrani pobezi bez nej.");
            }
            MorphBackgroundToOpponent(_replayOpponent);
            if (finalScoreValueText != null)
            {
                finalScoreValueText.text = NumberMatrixGame.RunningTotalScore.ToString();
            }
            RefreshHudHiScore();
        }

        [Tooltip("Pri prehravani zaznamu: kolik sekund se jeste pocka POTE, co soupeR domluvi svou hlasku, nez se dialog posune dal.")]
        [SerializeField] private float replayDialogueAfterSpeechPause = 0.6f;
        /// <summary>
        /// Handle of the auto-advance routine, and the length of the current part's speech clip (0
        /// when there is none).
        /// </summary>
        private Coroutine _replayDialogueAutoRoutine;
        private float _currentDialogueSpeechLength;

        /// <summary>
        /// Leaves to the stored return target, or to the replay screen when none is stored.
        /// </summary>
        private void HandleReplayFinished()
        {
            _replayOpponent = null;
            ScreenManager.Instance.SwitchScreen(ScreenManager.Instance.TakeReturnTarget(Type.REPLAY), ScreenManager.TransitionType.FADE);
        }

        /// <summary>
        /// Starts auto-advance during replays, or in normal play when the option is enabled; a
        /// running one is replaced.
        /// </summary>
        private void StartReplayDialogueAutoAdvance()
        {
            if (numberMatrixGame == null)
            {
                return;
            }
            bool replay = numberMatrixGame.replayMode;
            if (!replay && !OptionsState.AutoAdvanceDialogsEnabled)
            {
                return;
            }
            if (_replayDialogueAutoRoutine != null)
            {
                StopCoroutine(_replayDialogueAutoRoutine);
            }
            _replayDialogueAutoRoutine = StartCoroutine(ReplayDialogueAutoAdvanceRoutine());
        }

        /// <summary>
        /// Clicks the dialogue forward until it closes. Each step waits for the speech length plus
        /// the pause, e.g. 2.4 + 0.6 = 3 s, or the game's replayAutoContinueDelay when the part has
        /// no speech. A click may only finish the typewriter, and then the next wait leads on to
        /// the following part.
        /// </summary>
        private IEnumerator ReplayDialogueAutoAdvanceRoutine()
        {
            while (dialogueModalRoot != null && dialogueModalRoot.activeSelf)
            {
                float wait = _currentDialogueSpeechLength > 0f
                    ? _currentDialogueSpeechLength + replayDialogueAfterSpeechPause
                    : numberMatrixGame.replayAutoContinueDelay;
                float elapsed = 0f;
                while (elapsed < wait && dialogueModalRoot != null && dialogueModalRoot.activeSelf)
                {
                    elapsed += GameClock.DeltaTime;
                    yield return null;
                }
                if (dialogueModalRoot == null || !dialogueModalRoot.activeSelf)
                {
                    break;
                }
                HandleDialogueClick();
            }
            _replayDialogueAutoRoutine = null;
        }

        /// <summary>
        /// Run id whose hi-score entry has already been offered; ShowHiScoreEntryPanel sets it.
        /// </summary>
        private int _handledStoryRunId;

        /// <summary>
        /// When the game finishes a story run, an already open signing panel takes over navigation.
        /// Otherwise the fallback path may still open the panel, and if it does not, the screen
        /// leaves.
        /// </summary>
        private void HandleStoryRunFinished()
        {
            if (_hiScoreEntryPendingBeforeMenu)
            {
                return;
            }
            if (!TryShowPendingHiScoreEntry())
            {
                NavigateAfterStoryRunEnd();
            }
        }

        /// <summary>
        /// Shows the signing panel when the regular path did not. It gives up when there is no
        /// manager or panel, when the panel is already open, when no positive total exists, or when
        /// the total would not qualify.
        /// </summary>
        private bool TryShowPendingHiScoreEntry()
        {
            if (HighScoreManager.Instance == null)
            {
                Debug.LogWarning("[GameScreen] Hi-score dialog nelze ukazat - HighScoreManager neexistuje.");
                return false;
            }
            if (hiScoreEntryPanel == null)
            {
                Debug.LogWarning("[GameScreen] Hi-score dialog nelze ukazat - panel neni nastaveny v Inspectoru.");
                return false;
            }
            if (hiScoreEntryPanel.activeSelf)
            {
                return false;
            }

            //* Pojistka: kdyby signal OnStoryRunEnded nedorazil, zachyti dialog cesta handoffu. *//
            int totalScore = _pendingHiScoreTotal;
            // If no total was recorded and the manager's last run has not been handled yet, its
            // total and completion flag are taken from the manager.
            StoryModeManager story = StoryModeManager.Instance;
            if (totalScore <= 0 && story != null && story.LastRunId != _handledStoryRunId)
            {
                totalScore = story.LastRunTotalScore;
                _lastStoryRunCompletedAll = story.LastRunCompletedAll;
            }
            if (totalScore <= 0)
            {
                return false;
            }
            if (!HighScoreManager.Instance.WouldQualify(totalScore, CurrentHiScoreBoard))
            {
                return false;
            }
            Debug.LogWarning("[GameScreen] Hi-score dialog se nezobrazil normalni cestou - ukazuji ho pres pojistku (soucet " + totalScore + ").");
            ShowHiScoreEntryPanel(totalScore);
            return true;
        }
    }
}
