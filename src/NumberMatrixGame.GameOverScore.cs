/*
 * Runs the end-of-game presentation for the number matrix board and holds the tuning fields for
 * the board, AI, effects and the game-over screen. A win or loss label can wiggle in place and
 * then fly up out of view. The player and CPU scores count up from zero, and the winning score is
 * tinted green. After a player win, extra Score, Bonus and Total lines appear and the Total adds
 * to a static running total. Every count-up and wait shares one latched skip flag, so a single key
 * press jumps the whole reveal to its final values. The nested AiBoard and GameStateSnapshot types
 * carry board state as plain arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelvaRex;
using MelvaRex.Controls;
using MelvaRex.UI;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class NumberMatrixGame : MonoBehaviour
{
    /// <summary>
    /// Ends the wiggle coroutine and puts the label back to its recorded rest position, scale and
    /// rotation. Both fields are cleared, so a second call does nothing.
    /// </summary>
    void StopMessageWiggle()
    {
        if (_messageWiggleRoutine != null)
        {
            StopCoroutine(_messageWiggleRoutine);
            _messageWiggleRoutine = null;
        }

        if (_messageWiggleTarget != null)
        {
            _messageWiggleTarget.anchoredPosition = _messageWiggleRestPos;
            _messageWiggleTarget.localScale = _messageWiggleRestScale;
            _messageWiggleTarget.localRotation = _messageWiggleRestRotation;
            _messageWiggleTarget = null;
        }
    }

    // Zhmotneli popisek: pomale se kymaci z boku na bok a pravidelne lehce poskakuje
    // s mirnym squashnutim/protazenim.
    IEnumerator MessageWiggleLoop(RectTransform rt)
    {
        // The base pose comes from the rest fields, not from rt's current values. Each frame sets
        // an absolute pose computed from rest, so the offsets never accumulate. The loop has no
        // exit and runs until StopMessageWiggle stops it and restores the pose.
        Vector2 basePos = _messageWiggleRestPos;
        Vector3 baseScale = _messageWiggleRestScale;
        float t = 0f;

        while (true)
        {
            // Time comes from GameClock.DeltaTime, so the motion follows the game clock rather
            // than Unity's own time scale.
            t += GameClock.DeltaTime;

            // Pomale kymaceni a mirne squashnuti/protazeni = samotny "wiggle" z boku na bok.
            float wiggleAngle = Mathf.Sin(t * 1.9f) * 2.5f;
            // The sway of ±2.5 degrees is applied on top of the rest rotation, with one full sway
            // every 2π/1.9 ≈ 3.3 seconds.
            rt.localRotation = _messageWiggleRestRotation * Quaternion.Euler(0f, 0f, wiggleAngle);

            // Taking the absolute value of the sine turns it into bounces from 0 to 8 px. A new
            // hop starts every π/3.1 ≈ 1.01 seconds.
            float hop = Mathf.Abs(Mathf.Sin(t * 3.1f)) * 8f;
            rt.anchoredPosition = basePos + new Vector2(0f, hop);

            // The squash follows the hop height: at the full 8 px, squash = 0.97, so the label is 97%
            // tall and 103% wide; at rest it is back to 1.
            float squash = 1f - (hop / 8f) * 0.03f;
            rt.localScale = new Vector3(baseScale.x * (2f - squash), baseScale.y * squash, baseScale.z);

            yield return null;
        }
    }

    private IEnumerator PlayMessageFlyOut(Image messageImage)
    {
        // The rest position is read only after StopMessageWiggle has reset the label, so the
        // flight starts from the true rest point.
        RectTransform rt = messageImage.rectTransform;

        // Zastavi zhmotnovaci pohupovani a vrati popisek do klidu - odlet by jinak
        // startoval z ciziho offsetu
        StopMessageWiggle();

        Vector2 restPos = rt.anchoredPosition;
        // The target is 700 px straight up from rest, with x unchanged.
        Vector2 endPos = new Vector2(restPos.x, restPos.y + 700f); // Nahoru

        float t = 0f;
        while (t < messageFlyDuration)
        {
            t += GameClock.DeltaTime;
            // Clamping k makes the last frame land exactly on endPos even if t overshoots the
            // duration. If messageFlyDuration is zero or negative, the loop never runs and the
            // label is hidden at once.
            float k = Mathf.Clamp01(t / messageFlyDuration);
            float eased = Mathf.SmoothStep(0f, 1f, k);
            rt.anchoredPosition = Vector2.Lerp(restPos, endPos, eased);
            yield return null;
        }

        // The label is hidden first and then moved back to rest, so the next time it is shown it
        // appears in place rather than 700 px up.
        messageImage.gameObject.SetActive(false);
        rt.anchoredPosition = restPos;
    }

    // Game Over skore v dialogu o vyhre/prohre pocita od nuly nahoru, jako by se postupne
    // pridavalo; stisk klavesy odpocet preskoci rovnou na konecne hodnoty
    private IEnumerator AnimateGameOverScoreCountUp()
    {
        // Without the main text nothing happens, and the vs-score texts are left as they were.
        if (gameOverText == null)
        {
            yield break;
        }

        gameOverText.text = GetGameOverText();

        if (gameOverVsLine != null)
        {
            gameOverVsLine.SetActive(true);
        }

        // The step count is the larger absolute score, clamped to 1..14. For scores 5 and 30 there
        // are 14 steps of 0.9/14 ≈ 0.064 s each. For 0 and 0 there is a single step, so the loop
        // still runs once.
        int totalSteps = Mathf.Clamp(Mathf.Max(Mathf.Abs(playerScore), Mathf.Abs(cpuScore)), 1, 14);
        float stepDelay = gameOverCountUpDuration / totalSteps;

        for (int step = 1; step <= totalSteps; step++)
        {
            // The skip check runs before each step. Once a skip is latched, the loop stops and the
            // exact totals are written after it.
            if (GameOverScoreRevealSkipRequested())
            {
                break;
            }

            // Each side shows its linear share, rounded. With a score of 30 at step 7 of 14 the
            // display reads 15. A negative score counts down, so -5 at step 1 of 5 shows -1.
            int displayedPlayer = Mathf.RoundToInt(playerScore * step / (float)totalSteps);
            int displayedCpu = Mathf.RoundToInt(cpuScore * step / (float)totalSteps);

            if (gameOverVsPlayerText != null)
            {
                gameOverVsPlayerText.text = displayedPlayer.ToString();
            }

            if (gameOverVsCpuText != null)
            {
                gameOverVsCpuText.text = displayedCpu.ToString();
            }

            if (audio != null && scoreCountTickSound != null)
            {
                // The tick pitch rises 3% per step, so step 14 plays at pitch 1.42.
                audio.PlaySfxNoDedup(scoreCountTickSound, 1f + step * 0.03f);
            }

            yield return GameOverRevealWait(stepDelay);
        }

        // The final write shows the exact scores even when the loop broke early on a skip.
        if (gameOverVsPlayerText != null)
        {
            gameOverVsPlayerText.text = playerScore.ToString();
        }

        if (gameOverVsCpuText != null)
        {
            gameOverVsCpuText.text = cpuScore.ToString();
        }

        HighlightWinningScore();
    }

    void HighlightWinningScore()
    {
        // The original text colours are recorded only on the first call. Later calls can then
        // restore a losing score from a green tint left by an earlier game. Each comparison is
        // strict, so on a tie neither score turns green.
        if (!_gameOverVsBaseColorsCached)
        {
            if (gameOverVsPlayerText != null)
            {
                _gameOverVsPlayerBaseColor = gameOverVsPlayerText.color;
            }

            if (gameOverVsCpuText != null)
            {
                _gameOverVsCpuBaseColor = gameOverVsCpuText.color;
            }

            _gameOverVsBaseColorsCached = true;
        }

        // Vitezne skore zvyrazneno zelenou. Prohravajici se vraci na puvodni barvu,
        // zapamatovanou pri prvnim zvyrazneni.
        if (gameOverVsPlayerText != null)
        {
            gameOverVsPlayerText.color = playerScore > cpuScore
                ? GameColors.Green
                : _gameOverVsPlayerBaseColor;
        }

        if (gameOverVsCpuText != null)
        {
            gameOverVsCpuText.color = cpuScore > playerScore
                ? GameColors.Green
                : _gameOverVsCpuBaseColor;
        }
    }

    private IEnumerator AnimateExtraGameOverLines()
    {
        // The extra lines appear only when the player strictly beat the CPU. A loss or a tie shows
        // none of them.
        if (playerScore <= cpuScore)
        {
            yield break;
        }

        int scoreDiff = Mathf.Abs(playerScore - cpuScore);
        // The bonus is at least 1, so the gain added to the total is always at least the score
        // difference.
        int bonus = Mathf.Max(1, GetBonus());
        LocalizationManager loc = Singleton<LocalizationManager>.Instance;

        if (gameOverScoreLine != null)
        {
            gameOverScoreLine.SetActive(true);
            int larger = Mathf.Max(playerScore, cpuScore);
            int smaller = Mathf.Min(playerScore, cpuScore);
            // The value counts from 0 up to the difference behind a prefix like "40-25 = ", so a
            // 40 to 25 win ends as "40-25 = 15".
            yield return AnimateCountUpLine(gameOverScoreLabelText, gameOverScoreValueText, loc.Get("game.score_colon"), 0, scoreDiff, string.Format("{0}-{1} = ", larger, smaller));
        }

        // This stagger pause runs even when the score line is not assigned.
        yield return GameOverStaggerWait();

        if (gameOverBonusLine != null)
        {
            gameOverBonusLine.SetActive(true);

            if (gameOverBonusLabelText != null)
            {
                gameOverBonusLabelText.text = loc.Get("game.bonus_colon");
            }

            if (gameOverBonusValueText != null)
            {
                // The localized format string receives the bonus as {0} and the difficulty label
                // as {1}.
                gameOverBonusValueText.text = string.Format(loc.Get("game.bonus_for_difficulty"), bonus, GetDifficultyLabel(difficulty));
            }

            yield return GameOverStaggerWait();
        }

        if (gameOverTotalLine != null)
        {
            // _runningTotalScore is static, so it carries over between games for every instance of
            // this class. For example, a previous total of 100 with a difference of 15 and a bonus
            // of 2 gives a gain of 30 and a new total of 130.
            int previousTotal = _runningTotalScore;
            int gain = scoreDiff * bonus;
            _runningTotalScore = previousTotal + gain;

            // Zjistime, jestli by se soucet dostal do tabulky - pak se spusti razitko
            bool qualifiesForHiScore = Singleton<HighScoreManager>.Instance != null
                && Singleton<HighScoreManager>.Instance.WouldQualify(_runningTotalScore, HighScoreManager.Board.Story);

            string totalLabel = loc.Get("game.total_colon");

            if (qualifiesForHiScore && hiScoreImage != null)
            {
                // The stamp runs as a separate coroutine and is not awaited, so the Total line
                // counts up alongside it.
                StartCoroutine(AnimateHiScoreStamp());
            }

            if (gameOverTotalSeparatorLine != null)
            {
                gameOverTotalSeparatorLine.SetActive(true);
            }

            // HUD dostane novy soucet hned ted, jeste pred odpoctem radku Total
            if (playerScore > cpuScore)
            {
                OnTotalScoreReadyForHud?.Invoke(_runningTotalScore);
            }

            gameOverTotalLine.SetActive(true);
            // The Total line counts only this game's gain, not the running total.
            yield return AnimateCountUpLine(gameOverTotalLabelText, gameOverTotalValueText, totalLabel, 0, gain);
        }
    }

    /// <summary>
    /// Writes the label once and then counts the value from 'from' to 'to' with ticks, using the
    /// same skip flag and the same 1..14 step limit as the score count-up.
    /// </summary>
    IEnumerator AnimateCountUpLine(TMPro.TMP_Text labelText, TMPro.TMP_Text valueText, string label, int from, int to, string valuePrefix = null)
    {
        if (labelText != null)
        {
            labelText.text = label;
        }

        // For 0 to 3 this gives 3 steps of 0.3 s each with the default 0.9 s duration. For 0 to 30
        // it gives 14 steps.
        int totalSteps = Mathf.Clamp(Mathf.Abs(to - from), 1, 14);
        float stepDelay = gameOverCountUpDuration / totalSteps;

        for (int step = 1; step <= totalSteps; step++)
        {
            if (GameOverScoreRevealSkipRequested()) break;
            // The rounded share of the range is added to 'from'. At step 7 of 14 from 0 to 30 this
            // shows 15.
            int displayed = from + Mathf.RoundToInt((to - from) * step / (float)totalSteps);
            if (valueText != null)
            {
                // A null prefix concatenates as an empty string, so only the number is shown.
                valueText.text = valuePrefix + displayed.ToString();
            }

            if (audio != null && scoreCountTickSound != null)
            {
                audio.PlaySfxNoDedup(scoreCountTickSound, 1f + step * 0.03f);
            }

            yield return GameOverRevealWait(stepDelay);
        }

        if (valueText != null)
        {
            // The exact end value is written whether the loop finished or was skipped.
            valueText.text = valuePrefix + to.ToString();
        }
    }

    /// <summary>
    /// Alpha rises linearly from the first frame and is forced to 1 at the end. A zero duration
    /// skips the loop and shows the text at once.
    /// </summary>
    IEnumerator FadeInText(TMP_Text text, float duration)
    {
        if (text == null)
        {
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            text.alpha = Mathf.Clamp01(elapsed / duration);
            yield return null;
        }

        text.alpha = 1f;
    }

    /// <summary>
    /// Alpha swings between 0.4 and 1 with a period of 2π/3 ≈ 2.1 s. The phase comes from the
    /// absolute GameClock.Time, so it does not restart with each call. The loop ends once the text
    /// is destroyed or deactivated.
    /// </summary>
    IEnumerator PulsePressAnyKey()
    {
        while (pressAnyKeyText != null && pressAnyKeyText.gameObject.activeSelf)
        {
            float t = (Mathf.Sin(GameClock.Time * 3f) + 1f) * 0.5f;
            pressAnyKeyText.alpha = Mathf.Lerp(0.4f, 1f, t);
            yield return null;
        }
    }

    bool AnyKeyPressed()
    {
        return KeyBinds.AnyPressed(KeyBinds.InputContext.Game);
    }

    /// <summary>
    /// Latches the skip request: after one key press, every later call returns true without reading
    /// input. All the count-ups and waits that check it then finish at once.
    /// </summary>
    bool GameOverScoreRevealSkipRequested()
    {
        if (_gameOverScoreRevealSkipRequested)
        {
            return true;
        }

        if (AnyKeyPressed())
        {
            _gameOverScoreRevealSkipRequested = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ends as soon as a skip is latched. A zero or negative time yields no frames at all.
    /// </summary>
    IEnumerator GameOverRevealWait(float seconds)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            if (GameOverScoreRevealSkipRequested()) break;
            elapsed += GameClock.DeltaTime;
            yield return null;
        }
    }

    IEnumerator GameOverStaggerWait()
    {
        yield return GameOverRevealWait(gameOverExtraLinesStaggerDelay);
    }

    /// <summary>
    /// Reads keys directly instead of using the latched skip flag. On a key press it yields one
    /// more frame before finishing, so the caller resumes on the next frame.
    /// </summary>
    IEnumerator SkippablePause(float seconds)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            if (AnyKeyPressed())
            {
                yield return null;
                yield break;
            }

            elapsed += GameClock.DeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// The ContextMenu entries below appear in the component's inspector menu and are run by hand
    /// there.
    /// </summary>
    [ContextMenu("TEST AUDIO/Validate Audio System")]
    void TestPrintAudioSetup()
    {
        if (audio != null)
        {
            audio.Validate();
        }
        else
        {
            Debug.LogWarning("NumberMatrixGame: 'audio' (NumberMatrixAudioSystem) is not assigned.");
        }
    }

    [ContextMenu("TEST SFX/Play Select Sound")]
    void TestPlaySfxSelect()
    {
        PlaySound(cursorSelectSound);
    }

    [ContextMenu("TEST SFX/Play Select Sound TWICE (2nd should be ignored)")]
    void TestPlaySfxTwice()
    {
        PlaySound(cursorSelectSound);
        PlaySound(cursorSelectSound); // Should be dropped by the cooldown
        Debug.Log("Should hear only ONE play, not two overlapping.");
    }

    [ContextMenu("TEST SFX/Play Positive + Negative Together (should NOT cut each other)")]
    void TestPlaySfxOverlap()
    {
        PlaySound(positivePickupSound);
        PlaySound(negativePickupSound);
        Debug.Log("Two DIFFERENT clips - both should be audible together.");
    }

    [ContextMenu("TEST SPEECH/Play My Turn")]
    void TestSpeechMyTurn()
    {
        PlaySpeech(speechMyTurn);
    }

    [ContextMenu("TEST SPEECH/Play Your Turn")]
    void TestSpeechYourTurn()
    {
        PlaySpeech(speechYourTurn);
    }

    [ContextMenu("TEST SPEECH/Interrupt: My Turn THEN Your Turn immediately")]
    void TestSpeechInterrupt()
    {
        PlaySpeech(speechMyTurn);
        PlaySpeech(speechYourTurn); // Second call interrupts the first
        Debug.Log("First line should be cut off, only the second one is audible.");
    }

    [ContextMenu("TEST MUSIC/Start Music")]
    void TestStartMusic()
    {
        StartMusic();
    }

    [ContextMenu("TEST MUSIC/Stop Music")]
    void TestStopMusic()
    {
        if (audio != null)
        {
            audio.StopMusic();
        }
    }

    private readonly System.Random _matrixVisualRandom = new System.Random();
    private readonly List<MoveRecord> _moveHistory = new List<MoveRecord>();

    [Tooltip("Pri prehravani zaznamu se 'stiskni klavesu' a dialogy odmacknou samy po tolika sekundach (aby to slo cist, ale nemusel u toho nikdo sedet).")]
    public float replayAutoContinueDelay = 2.5f;

    [SerializeField] private Color moveHistoryPlayerColor = new Color(1f, 0.82f, 0.349f, 1f);

    private readonly List<GameObject> _flyClones = new List<GameObject>();

    public string cpuDisplayName = "CPU";
    [Tooltip("Jak silne se obrazovka/deska zatrase pri vybuchu (v pixelech).")]
    public float bombShakeStrength = 15f;
    [Tooltip("Jak dlouho trese trvĂˇ (sekundy).")]
    public float bombShakeDuration = 0.35f;
    [Tooltip("Kolik skore diamant OKAMZITE prida (navic k normalnimu bodovani bunky).")]
    public int diamondBonusScore = 66;
    [Tooltip("Jak rychle hvezdicka blikĂˇ, kdyz je ultimate pripravena (cykly za sekundu).")]
    public float ultimateStarBlinkSpeed = 2f;
    private int _cpuUltimateCooldownTurns = 10;
    [Tooltip("Zalozni pocet HRACOVYCH tahu do pripraveni ultimaty - pouzije se, kdyz si ho neurcuje sama ziskana ultimata (viz PlayerUltimateCooldownTurns).")]
    public int playerUltimateCooldownTurns = 5;

    private bool _cpuHasUltimate = true;

    public bool showDifficultyInCpuName = true;

    [Header("BOARD")]
    [Min(2)] public int rows = 7;
    [Min(2)] public int columns = 9;
    public int minValue = -12;
    public int maxValue = 12;

    [Header("GAME")]
    public StartPlayer whoStarts = StartPlayer.Random;
    public AxisAssignment axisAssignment = AxisAssignment.Random;
    public Difficulty difficulty = Difficulty.NORMAL;

    [Tooltip("STROP ceny Baby Rage flasky pro CPU. Flaska nedava body, takze si ji CPU " +
             "ceni podle SITUACE (nema co brat + zbyva malo tahu = vysoka cena, vede si " +
             "dobre = skoro nulova) - tohle je jen horni mez, aby si pro ni nechodilo " +
             "pres cely diamant. Diamant a bomba se pocitaji podle SKUTECNEHO vytezku, " +
             "tam se nic nastavovat nemusi.")]
    public float aiUltimateBonusMaxValue = 12f;

    public CursorColorStyle playerCursorStyle = new CursorColorStyle(new Color(0.349f, 0.698f, 1f, 1f));
    public CursorColorStyle cpuCursorStyle = new CursorColorStyle(new Color(1f, 0.82f, 0.349f, 1f));

    public float revealLineDuration = 0.25f;
    public float messageFlyDuration = 0.5f;
    public float messageOvershoot = 40f;

    [Tooltip("Svisla pozice radku Total, KDYZ se bonus NEUKAZUJE (misto po bonusu zaujme rovnou tohle misto).")]
    public float gameOverTotalLineYWhenNoBonus = -390f;

    [Tooltip("Svisla pozice radku Total, KDYZ SE bonus uzukazuje (total je pak AZ POD bonusem).")]
    public float gameOverTotalLineYWhenBonus = -460f;

    [Tooltip("Pauza mezi jednotlivymi radky (Score / Bonus / Total), co postupne priskoci pod sebe.")]
    public float gameOverExtraLinesStaggerDelay = 0.35f;

    [Tooltip("PlayerPrefs klic pro lokalni hi-score (soucet skore za sobe jdouci hry).")]
    public string localHiScorePlayerPrefsKey = "NumberMatrix_LocalHiScore";

    [Tooltip("O kolik pixelu NAD Total radkem se cara zobrazi.")]
    public float gameOverSeparatorLineOffsetY = 25f;

    [Header("Game Over - casovani")]
    [Tooltip("Pauza PO prileteni hlasky o vyhre/prohre, PRED tim, nez se (pripadne) zacne zobrazovat outro dialog protivnika - aby to na sebe nenavazovalo proste okamzite.")]
    public float pauseBeforeOutroDialogue = 1.2f;
    [Tooltip("Jak dlouho trva zmenseni matrix zpet na nic po konci hry (presny opak naskoceni na zacatku).")]
    public float boardScaleDownDuration = 0.35f;
    [Tooltip("Jak dlouho trva odjeti a zmizeni Game Over skore (dolu) po skonceni hry.")]
    public float gameOverScoreSlideDownDuration = 0.35f;
    [Tooltip("O kolik pixelu dolu Game Over skore pri mizeni odjede.")]
    public float gameOverScoreSlideDownDistance = 300f;
    public float gameOverCountUpDuration = 0.9f;

    [Header("CELL LAYOUT")]
    public Vector2 cellSize = new Vector2(80f, 80f);
    public Vector2 cellSpacing = new Vector2(4f, 4f);

    [Header("CPU SPEED")]
    public float cpuThinkTime = 1.5f;
    public float cpuMoveDelay = 0.35f;
    public float cpuSelectDelay = 0.8f;

    [Header("ANIMATION")]
    public float pickupAnimationTime = 0.55f;

    [Header("Klavesnice - drzeni sipek")]
    [Tooltip("Jak dlouho po prvnim stisku pockat, nez zacne PRUBEZNE opakovani (sekundy).")]
    public float keyRepeatInitialDelay = 0.35f;
    [Tooltip("Interval mezi jednotlivymi kroky behem drzeni sipky (sekundy).")]
    public float keyRepeatInterval = 0.12f;

    private float _keyRepeatTimer = -1f;

    [Header("Sdileny efekt zamichani (Baby Rage bonus + CPU Ultimate) - animace hlasky zleva doprava")]
    [Tooltip("Jak dlouho trva naletnuti/odletnuti hlasky (sekundy).")]
    public float ultimateMessageFlyDuration = 0.5f;
    [Tooltip("Jak dlouho hlaska 'stoji' uprostred, nez zase odleti (sekundy).")]
    public float ultimateMessageHoldDuration = 1f;

    [Header("Dest flasek (uvodni efekt pred zamichanim)")]
    [Tooltip("Kolik flasek padajicich shora dolu se zobrazi.")]
    public int fallingBottlesCount = 24;

    [Tooltip("Jak dlouho by CELE padani (az na zem) trvalo, kdyby doletelo (sekundy) - viz i fallingBottlesBangFraction, ktery urcuje, kdy presne se prejde na zamichani.")]
    public float fallingBottlesDuration = 1.7f;

    [Range(0.2f, 1f)]
    [Tooltip("V kolika procentech padani (0-1) se prejde na 'bouchnuti'/zamichani - flasky NEMUSI cele dopadnout, efekt naskoci driv. 0.5 = v polovine cesty.")]
    public float fallingBottlesBangFraction = 0.55f;

    private string _cpuUltimateName = "";
    private string _cpuUltimateId = "";

    [Header("Reakce soupere (bublina u portretu)")]
    [Tooltip("Kolik tahu dopredu 'rozhodci' tahy posuzuje (tah + odpovedi).")]
    [SerializeField] private int moveJudgeDepth = 3;
    [Tooltip("O kolik bodu musi byt hracuv tah horsi nez jeho nejlepsi moznost, aby se mu souper vysmal (?).")]
    [SerializeField] private float laughThreshold = 8f;
    [Tooltip("Od jakeho zisku jednoho tahu ma CPU 'napad' (zarovka).")]
    [SerializeField] private float ideaGainThreshold = 12f;

    [Tooltip("O kolik je pro HARD lepsi prohrat o tah pozdeji (a vyhrat o tah driv). Vic = AI radeji prezije, i kdyz tim ztrati body; moc vysoke a obetuje i diamant za jeden tah.")]
    [SerializeField] private float endGameSoonerWeight = 10f;
    [Tooltip("Jak moc HARD na PROHRANE vetvi tlaci dolu HRACOVO skore (navic k rozdilu skore). 0 = vubec, 1 = odepreni bodu hraci je stejne cenne jako vlastni zisk.")]
    [SerializeField] private float losingDenyPlayerWeight = 1f;
    [Tooltip("Jak moc zmirnit prohru, ke ktere by doslo az po nabiti ultimaty (ta deskou zamicha, takze prohra neni jista). 1 = ultimatu neuvazovat, 0.25 = ctvrtinova vaha, 0 = skoro ji ignorovat.")]
    [Range(0f, 1f)]
    [SerializeField] private float ultimateHopeFactor = 0.25f;
    [Tooltip("Kolik tahu dopredu (CPU a hrac dohromady) promysli HARD obtiznost. 4 = on, hrac, on, hrac.")]
    [SerializeField] private int hardSearchDepth = 4;
    [Tooltip("Barvy castic vybuchu bomby (nahodne vybirane).")]
    public Color[] bombParticleColors = new Color[]
    {
        new Color(1f, 0.55f, 0.1f),   // Oranzova
        new Color(1f, 0.85f, 0.2f),   // Zluta
        new Color(0.9f, 0.25f, 0.1f), // Cervena
    };

    [Tooltip("Horni hranice NAHODNE prodlevy (v sekundach, 0 az tato hodnota) pred tim, nez SAMA zacne explodovat bomba zasazena krizikem jine bomby - da retezove reakci prirozeny, 'praskajici' rytmus misto toho, aby vsechny zasazene bomby bouchly ve stejnem okamziku. Zasazene bomby exploduji PARALELNE (kazda vlastni korutinou), ne jedna po druhe.")]
    public float cascadeBombDelay = 0.18f;

    [Tooltip("Pauza (v sekundach) MEZI startem vybuchu na bombe samotne (blesk, castice, vlna) a bouchnutim/odletem obsahu SOUSEDNICH policek v krizku - da bombine vlastni animaci chvilku 'napred'.")]
    public float bombCrossCellDelay = 0.18f;

    [Header("TNT - plamen pres cely kriz")]
    [Tooltip("Jak dlouho (v sekundach) plamenny pruh vystreli od TNT az k okraji desky.")]
    public float tntFlameShootDuration = 0.16f;
    [Tooltip("Jak dlouho (v sekundach) plamen dohoriva a vybledava POTE, co doletel k okraji.")]
    public float tntFlameFadeDuration = 0.42f;
    [Tooltip("Tloustka plamenneho pruhu jako podil velikosti policka (0.55 = o neco vic nez polovina policka).")]
    [Range(0.15f, 1f)]
    public float tntFlameThicknessRatio = 0.55f;
    [Tooltip("Kolik jisker se po ceste vysype z kazdeho ramene krize.")]
    [Range(0, 30)]
    public int tntFlameSparksPerArm = 8;

    [Header("Teleport - zhrouceni portalu")]
    [Tooltip("Jak dlouho trva zhrouceni portalu, kdyz ho sebere CPU.")]
    [SerializeField] private float teleportCollapseDuration = 0.45f;
    [Tooltip("Jak daleko (nasobek velikosti policka) se rozepne prstenec.")]
    [SerializeField] private float teleportCollapseRingScale = 1.9f;
    [Tooltip("Kolik jisker odleti od portalu.")]
    [SerializeField] private int teleportCollapseSparks = 12;
    [Tooltip("Barva zhrouceni portalu.")]
    [SerializeField] private Color teleportCollapseColor = new Color(0.45f, 0.85f, 1f, 1f);

    [Tooltip("Barva zvyraznenych nazvu BONUSU v historii tahu.")]
    [SerializeField] private Color moveHistoryLinkColor = new Color(0.35f, 1f, 0.45f, 1f);
    [Tooltip("Barva zvyraznene ULTIMATE v historii tahu - odlisena od bonusu.")]
    [SerializeField] private Color moveHistoryUltimateLinkColor = new Color(0.85f, 0.55f, 1f, 1f);
    [Tooltip("Barva ZAPORNEHO skore v historii tahu - at je hned videt plus/minus.")]
    [SerializeField] private Color moveHistoryNegativeColor = new Color(1f, 0.42f, 0.42f, 1f);
    [Tooltip("Zpozdeni vlny vybuchu TNT na kazde dalsi policko od stredu (s).")]
    [SerializeField] private float tntWaveDelayPerCell = 0.06f;
    [Tooltip("O kolik silneji a dele se deska pri TNT otrese nez pri bombe.")]
    [SerializeField] private float tntShakeMultiplier = 2f;

    private readonly Dictionary<RectTransform, ResultRestPose> _resultRestPoses =
        new Dictionary<RectTransform, ResultRestPose>();

    [Tooltip("Pauza po poslednim tahu, nez matrix odjede (hrac si stihne prohlednout, jak tah dopadl). Klik/klavesa ji preskoci.")]
    [SerializeField] private float pauseAfterLastMove = 1.2f;

    /// <summary>
    /// Shared by all instances and kept for the life of the process. AnimateExtraGameOverLines adds
    /// each win's gain to it.
    /// </summary>
    static int _runningTotalScore = 0;

    static readonly List<RaycastResult> _uiRaycastResultsScratch = new List<RaycastResult>();

    // 12. Radky Game Over skore odjedou o gameOverScoreSlideDownDistance dolu a pritom zmizi;
    // klidove pozice vrati RestoreResultPresentationPoses pri dalsim konci hry.
    private IEnumerator AnimateGameOverScoreSlideDownAndFade()
    {
        // Each entry stores the line's position at the moment the animation starts, and every
        // frame offsets from that stored position.
        var items = new List<(RectTransform rt, CanvasGroup group, TMP_Text text, Vector2 rest)>();

        void AddRevealItem(RectTransform rt, CanvasGroup group, TMP_Text text)
        {
            if (rt == null)
            {
                return;
            }

            items.Add((rt, group, text, rt.anchoredPosition));
        }

        // Inactive lines are skipped, so lines that were not shown in this game are left
        // untouched.
        foreach (GameObject go in new[] { gameOverText != null ? gameOverText.gameObject : null, gameOverVsLine,
                     gameOverScoreLine, gameOverBonusLine, gameOverTotalLine, gameOverTotalSeparatorLine })
        {
            if (go == null || !go.activeInHierarchy) continue;
            // Fading goes through the CanvasGroup when one exists. Otherwise it falls back to the
            // text's own alpha, and objects with neither only slide.
            AddRevealItem(go.transform as RectTransform, go.GetComponent<CanvasGroup>(), go.GetComponent<TMP_Text>());
        }

        float elapsed = 0f;
        while (elapsed < gameOverScoreSlideDownDuration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / gameOverScoreSlideDownDuration));
            foreach (var item in items)
            {
                // With SmoothStep easing and the default 300 px, the line is 150 px below its
                // start at t = 0.5.
                item.rt.anchoredPosition = item.rest + Vector2.down * (gameOverScoreSlideDownDistance * t);
                if (item.group != null) item.group.alpha = 1f - t;
                else if (item.text != null) item.text.alpha = 1f - t;
            }
            yield return null;
        }

        // Schovane radky dostanou zpet plnou viditelnost pro dalsi hru.
        foreach (var item in items)
        {
            // Lines are hidden with alpha back at 1 but stay at their slid-down position. The
            // slide itself does not put them back.
            item.rt.gameObject.SetActive(false);
            if (item.group != null) item.group.alpha = 1f;
            else if (item.text != null) item.text.alpha = 1f;
        }
    }

    // === AI ===
    private sealed class AiBoard
    {
        /// <summary>
        /// The copy deep-copies every array, since each holds only value types. A copy can
        /// therefore be changed without touching the board it came from.
        /// </summary>
        public bool[,] taken;
        public int[,] bonuses;
        public float[,] numbers;
        public float[,] negativeChance;
        public bool playerHorizontal;
        public int pawSample;
        public int pawUses;

        public AiBoard Copy()
        {
            return new AiBoard
            {
                taken = (bool[,])taken.Clone(),
                bonuses = (int[,])bonuses.Clone(),
                numbers = (float[,])numbers.Clone(),
                negativeChance = (float[,])negativeChance.Clone(),
                playerHorizontal = playerHorizontal,
                pawSample = pawSample,
                pawUses = pawUses,
            };
        }
    }

    /// <summary>
    /// A plain data holder with no behaviour. Its arrays are whatever references are assigned to
    /// it, and the class copies nothing itself.
    /// </summary>
    public class GameStateSnapshot
    {
        public int rows;
        public int columns;
        public int[,] values;
        public bool[,] taken;
        public bool[,] originalHoles;
        public int[,] bonusTypes;
        public string[,] bonusLevelTargets;

        public int playerScore;
        public int cpuScore;
        public bool currentIsPlayer;
        public bool playerIsHorizontal;

        public int cursorRow;
        public int cursorColumn;
    }
}
