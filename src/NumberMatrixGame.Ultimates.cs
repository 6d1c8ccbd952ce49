/*
 * Runs the ultimate abilities of the player and the CPU: the star icon, cooldown countdown and
 * blink in the HUD; the CPU's choice of when to fire; the shuffle effect; and the reset of all of
 * this when a new game starts. The shuffle effect plays a flying message and falling sprites, then
 * reshuffles the free cells and the empty slots while each cell bounces. Values, bonus types,
 * empty flags and taken flags move together so that board data and cell views stay paired.
 * Coroutines capture gameId, and NewGame increments it, so an effect still running from an older
 * board stops before it can change the new one. SetUltimateConfig supplies the cooldown length and
 * the force-first-use flag, which NewGame then reads.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;
using System.Collections;
using MelvaRex;
using MelvaRex.Utils;

using MelvaRex.Utils.Debug;

using MelvaRex.UI;

using MelvaRex.Board;

public partial class NumberMatrixGame : MonoBehaviour
{
    /// <summary>
    /// Rebuilds both sides' ultimate HUD from the current flags and counters, the player first and
    /// then the CPU. A side is ready once its remaining cooldown is zero or less. For example,
    /// remaining 2 shows "2" with a steady star, and remaining 0 hides the countdown and makes the
    /// star blink.
    /// </summary>
    private void UpdateUltimateCooldownUI()
    {
        if (playerUltimateStar != null)
        {
            playerUltimateStar.SetActive(_playerHasUltimate);
        }
        if (_playerHasUltimate && playerUltimateStar != null)
        {
            ApplyPlayerUltimateIconAndTooltip();
        }
        if (!_playerHasUltimate)
        {
            // When a cooldown group exists, the whole group is toggled; otherwise only the text
            // object is. Either layout works.
            if (playerUltimateCooldownGroup != null)
                playerUltimateCooldownGroup.SetActive(false);
            else if (playerUltimateCooldownText != null)
                playerUltimateCooldownText.gameObject.SetActive(false);
            SetStarBlinking(playerUltimateStar, false, ref _playerUltimateStarBlinkRoutine);
        }
        else
        {
            bool playerReady = _playerUltimateCooldownRemaining <= 0;
            if (playerUltimateCooldownGroup != null)
                playerUltimateCooldownGroup.SetActive(!playerReady);
            else if (playerUltimateCooldownText != null)
                playerUltimateCooldownText.gameObject.SetActive(!playerReady);
            if (playerUltimateCooldownText != null && !playerReady)
            {
                playerUltimateCooldownText.text = _playerUltimateCooldownRemaining.ToString();
            }
            // SetStarBlinking starts a routine only when none is running, so calling this on every
            // refresh never stacks blink coroutines.
            SetStarBlinking(playerUltimateStar, playerReady, ref _playerUltimateStarBlinkRoutine);
        }
        // Without a CPU ultimate the star is hidden and the method returns before any CPU
        // countdown work.
        if (!_cpuHasUltimate)
        {
            if (cpuUltimateStar != null)
            {
                cpuUltimateStar.SetActive(false);
            }
            return;
        }
        if (cpuUltimateStar != null)
        {
            cpuUltimateStar.SetActive(true);
        }
        bool ready = _cpuUltimateCooldownRemaining <= 0;
        if (cpuUltimateCooldownGroup != null)
        {
            cpuUltimateCooldownGroup.SetActive(!ready);
        }
        else if (cpuUltimateCooldownText != null)
        {
            cpuUltimateCooldownText.gameObject.SetActive(!ready);
        }
        if (cpuUltimateCooldownText != null && !ready)
        {
            cpuUltimateCooldownText.text = _cpuUltimateCooldownRemaining.ToString();
        }
        // The CPU keeps its own routine field, separate from the player's, so each star can blink
        // or stop on its own.
        SetStarBlinking(cpuUltimateStar, ready, ref _ultimateStarBlinkRoutine);
    }
    /// <summary>
    /// Returns the first opponent in story-level order whose grantsPlayerUltimateOnDefeat flag is
    /// set, skipping null levels. Returns null when there is no story manager, no level list or no
    /// such opponent. The result depends only on level order and that flag.
    /// </summary>
    private CpuOpponent FindGrantedPlayerUltimateOpponent()
    {
        if (StoryModeManager.Instance == null || StoryModeManager.Instance.levels == null)
        {
            return null;
        }
        foreach (LevelData level in StoryModeManager.Instance.levels)
        {
            var opp = level != null ? level.opponent : null;
            if (opp != null && opp.grantsPlayerUltimateOnDefeat)
            {
                return opp;
            }
        }
        return null;
    }
    /// <summary>
    /// Dresses the player star with the granting opponent's look. The sprite is replaced only when
    /// that opponent has an icon; otherwise the star keeps the sprite it has. The tooltip takes the
    /// opponent's UltimateTooltip pair, whose first item also serves as the ability name in
    /// CurrentUltimateName.
    /// </summary>
    private void ApplyPlayerUltimateIconAndTooltip()
    {
        if (playerUltimateStar == null)
        {
            return;
        }
        var granter = FindGrantedPlayerUltimateOpponent();
        if (granter == null)
        {
            return;
        }
        if (granter.ultimateIconSprite != null)
        {
            var img = playerUltimateStar.GetComponent<Image>();
            if (img != null)
            {
                img.sprite = granter.ultimateIconSprite;
            }
        }
        var tooltip = playerUltimateStar.GetComponent<HoverTooltip>();
        if (tooltip != null)
        {
            tooltip.tooltipPrefab = sharedHoverTooltipPrefab;
            var pt = granter.UltimateTooltip;
            tooltip.SetBonusStyle(pt.Item1, pt.Item2);
        }
    }
    /// <summary>
    /// Decides whether the CPU fires its ultimate this turn instead of moving. An empty move list
    /// always returns false.
    /// </summary>
    private bool ShouldCpuUseUltimateNow(List<Vector2Int> moves)
    {
        if (moves.Count == 0)
        {
            return false;
        }
        // On HARD with a non-Kitty ultimate while an untaken teleport cell remains, the CPU fires
        // only when every candidate move exposes a player teleport. One move that does not is
        // enough to hold the ultimate back.
        if (difficulty == Difficulty.HARD && _cpuUltimateId != KittyUltimateId && HasRemainingTeleport())
        {
            foreach (Vector2Int move in moves)
            {
                if (!ExposesImmediatePlayerTeleport(move))
                {
                    return false;
                }
            }
            return true;
        }
        float bestCellGain = float.MinValue;
        int freeCells = 0;
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                if (!taken[row, column])
                {
                    freeCells++;
                    float gain = EstimateCellGain(row, column);
                    if (gain > bestCellGain)
                    {
                        bestCellGain = gain;
                    }
                }
            }
        }
        // With no free cell the best gain would stay at float.MinValue. Resetting it to 0 makes
        // the overtake test below read simply playerScore > cpuScore.
        if (bestCellGain == float.MinValue)
        {
            bestCellGain = 0f;
        }
        // Sets how few free cells count as the endgame. On NORMAL, 4 free cells gives fewCellsLeft
        // true and 5 gives false.
        int freeCellThreshold;
        switch (difficulty)
        {
            case Difficulty.BABY:
                freeCellThreshold = 1;
                break;
            case Difficulty.EASY:
                freeCellThreshold = 2;
                break;
            case Difficulty.NORMAL:
                freeCellThreshold = 4;
                break;
            case Difficulty.HARD:
                freeCellThreshold = 6;
                break;
            default:
                freeCellThreshold = 2;
                break;
        }
        bool fewCellsLeft = freeCells <= freeCellThreshold;
        // For example, playerScore 30, best free-cell gain 8 and cpuScore 35 give 38 > 35, so the
        // player could overtake.
        bool playerCouldOvertake = playerScore + bestCellGain > cpuScore;
        float bestMoveGain = float.MinValue;
        foreach (Vector2Int move in moves)
        {
            bestMoveGain = Mathf.Max(bestMoveGain, EstimateCellGain(move.x, move.y));
        }
        // Counts only with strategic prediction on. The MinValue check keeps a list that produced
        // no real estimate from counting as "no gaining move".
        bool noGainingMove = UsesStrategicPrediction && bestMoveGain != float.MinValue && bestMoveGain <= 0f;
        // When even the best searched move loses (possible only on HARD), the CPU fires at once.
        // Otherwise it fires only in the endgame, and only if the player could overtake or no move
        // gains.
        if (!BestMoveStillLoses(moves))
        {
            return fewCellsLeft && (playerCouldOvertake || noGainingMove);
        }
        return true;
    }
    private bool ExposesImmediatePlayerTeleport(Vector2Int move)
    {
        // True when a one-ply evaluation of the move, with the second argument true, scores below
        // -50000.
        return EvaluateMoveForCpu(move, true, 1) < -50000f;
    }
    /// <summary>
    /// Finds any untaken cell whose bonus is Teleport. Returns false when no bonus grid exists.
    /// </summary>
    private bool HasRemainingTeleport()
    {
        if (bonusTypes == null)
        {
            return false;
        }
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                if (!taken[row, column] && bonusTypes[row, column] == BonusCell.Teleport)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// HARD only. Searches each move to hardSearchDepth - 1 more plies, at least zero, and reports
    /// a loss when the best score is still below -500. Empty or null move lists report no loss.
    /// </summary>
    private bool BestMoveStillLoses(List<Vector2Int> moves)
    {
        if (difficulty != Difficulty.HARD)
        {
            return false;
        }
        if (moves == null || moves.Count == 0)
        {
            return false;
        }
        int depth = Mathf.Max(1, hardSearchDepth);
        float bestScore = float.MinValue;
        // The flag is set only while these evaluations run. The finally block clears it even if a
        // search throws, so later searches never see it left on.
        _searchWithoutUltimateHope = true;
        try
        {
            foreach (Vector2Int move in moves)
            {
                float score = EvaluateMoveForCpu(move, true, depth - 1);
                if (score > bestScore)
                {
                    bestScore = score;
                }
            }
        }
        finally
        {
            _searchWithoutUltimateHope = false;
        }
        return bestScore < -500f;
    }
    /// <summary>
    /// Slides the message in from one parent width to the left of its rest position, holds it
    /// there, then slides it out one width to the right. Entry eases out with 1-(1-t)², exit eases
    /// in with t². At t = 0.5 the entry has covered 0.75 of the path and the exit 0.25. Timing uses
    /// game time.
    /// </summary>
    private IEnumerator PlayUltimateMessageFlyInOut(Image messageImage)
    {
        RectTransform rt = messageImage.rectTransform;
        Vector2 restPos = _ultimateMessageRestPos;
        float travel = ((RectTransform)rt.parent).rect.width;
        if (travel <= 0f)
        {
            // Covers a parent whose width is not laid out yet, so the slide still has a distance.
            travel = 1200f;
        }
        Vector2 fromLeft = restPos + new Vector2(-travel, 0f);
        Vector2 toRight = restPos + new Vector2(travel, 0f);
        messageImage.gameObject.SetActive(true);
        Color color = messageImage.color;
        // Forces full opacity in case an earlier fade left the image transparent.
        color.a = 1f;
        messageImage.color = color;
        rt.anchoredPosition = fromLeft;
        float elapsed = 0f;
        while (elapsed < ultimateMessageFlyDuration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / ultimateMessageFlyDuration);
            float eased = 1f - (1f - t) * (1f - t);
            rt.anchoredPosition = Vector2.Lerp(fromLeft, restPos, eased);
            yield return null;
        }
        rt.anchoredPosition = restPos;
        yield return new WaitForGameSeconds(ultimateMessageHoldDuration);
        elapsed = 0f;
        while (elapsed < ultimateMessageFlyDuration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / ultimateMessageFlyDuration);
            float eased = t * t;
            rt.anchoredPosition = Vector2.Lerp(restPos, toRight, eased);
            yield return null;
        }
        // The image ends hidden and back at its rest position, ready for the next play.
        messageImage.gameObject.SetActive(false);
        rt.anchoredPosition = restPos;
    }
    /// <summary>
    /// Rains fallingBottlesCount copies of the sprite across the message image's parent and
    /// finishes only once every copy has landed. The sprite falls back to the board's ultimate
    /// icon; without a message image or any sprite, nothing spawns.
    /// </summary>
    private IEnumerator SpawnFallingBottles(Sprite sprite = null)
    {
        if (sprite == null)
        {
            sprite = _ultimateBonusBoardIcon;
        }
        if (messageUltimateImage == null || sprite == null)
        {
            yield break;
        }
        Transform parent = messageUltimateImage.rectTransform.parent;
        RectTransform parentRect = parent as RectTransform;
        float width = parentRect.rect.width;
        float height = parentRect.rect.height;
        // Gives fallback dimensions when the parent has no laid-out size.
        if (width <= 0f)
        {
            width = 1920f;
        }
        if (height <= 0f)
        {
            height = 1080f;
        }
        var routines = new List<Coroutine>();
        for (int i = 0; i < fallingBottlesCount; i++)
        {
            var bottle = new GameObject("FallingBottle", typeof(RectTransform));
            bottle.transform.SetParent(parent, false);
            RectTransform bottleRect = bottle.GetComponent<RectTransform>();
            // Each copy gets a random size of 80–140, a random x across the width and a random
            // tilt. It starts one size above the top edge and ends one size below the bottom, so
            // it enters and leaves fully off-screen.
            float size = UnityEngine.Random.Range(80f, 140f);
            bottleRect.sizeDelta = new Vector2(size, size);
            float x = UnityEngine.Random.Range(-width * 0.5f, width * 0.5f);
            float startY = height * 0.5f + size;
            float endY = -height * 0.5f - size;
            bottleRect.anchoredPosition = new Vector2(x, startY);
            bottleRect.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            Image image = bottle.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // Turning off raycasts keeps the falling images from catching clicks meant for the
            // board.
            image.raycastTarget = false;
            // A start delay of up to 40% of the fall staggers the copies, and spin runs up to 540
            // degrees per second either way.
            float delay = UnityEngine.Random.Range(0f, fallingBottlesDuration * 0.4f);
            float spinSpeed = UnityEngine.Random.Range(-540f, 540f);
            routines.Add(StartVfx(AnimateFallingBottle(bottleRect, startY, endY, delay, spinSpeed)));
        }
        foreach (Coroutine routine in routines)
        {
            yield return routine;
        }
    }
    /// <summary>
    /// Waits the start delay, then moves the y coordinate from startY to endY with t² easing while
    /// keeping x, and rotates by spinSpeed per game second. A copy therefore lives delay +
    /// fallingBottlesDuration, at most 1.4 times the duration. It destroys its own object at the
    /// end.
    /// </summary>
    private IEnumerator AnimateFallingBottle(RectTransform rt, float startY, float endY, float startDelay, float spinSpeed)
    {
        if (startDelay > 0f)
        {
            yield return new WaitForGameSeconds(startDelay);
        }
        float elapsed = 0f;
        while (elapsed < fallingBottlesDuration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / fallingBottlesDuration);
            float eased = t * t;
            Vector2 pos = rt.anchoredPosition;
            pos.y = Mathf.Lerp(startY, endY, eased);
            rt.anchoredPosition = pos;
            rt.Rotate(0f, 0f, spinSpeed * GameClock.DeltaTime);
            yield return null;
        }
        if (rt != null)
        {
            Destroy(rt.gameObject);
        }
    }
    /// <summary>
    /// Plays the full shuffle ultimate. The message flight is awaited in full, but the falling
    /// sprites are not. Instead the method waits fallingBottlesDuration ×
    /// fallingBottlesBangFraction, so the sound and the reshuffle land mid-fall.
    /// </summary>
    private IEnumerator PlayUltimateShuffleEffect(AudioClip shuffleSound, bool showMessage = true, Sprite fallingSprite = null)
    {
        if (showMessage && messageUltimateImage != null)
        {
            yield return PlayUltimateMessageFlyInOut(messageUltimateImage);
        }
        StartVfx(SpawnFallingBottles(fallingSprite));
        yield return new WaitForGameSeconds(fallingBottlesDuration * fallingBottlesBangFraction);
        if (audio != null && shuffleSound != null)
        {
            audio.PlaySfxNoDedup(shuffleSound, 1f);
        }
        var shuffledCells = new List<Vector2Int>();
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                bool isFree = !taken[row, column];
                // A taken cell that was originally empty is an empty slot. It joins the shuffle so
                // that holes can move to new places, while cells taken by play stay where they
                // are.
                bool isEmptyCell = originallyEmpty != null && originallyEmpty[row, column] && taken[row, column];
                if (isFree || isEmptyCell)
                {
                    shuffledCells.Add(new Vector2Int(row, column));
                }
            }
        }
        var newValues = new List<int>();
        var newBonusTypes = new List<int>();
        var newEmpty = new List<bool>();
        foreach (Vector2Int pos in shuffledCells)
        {
            newValues.Add(values[pos.x, pos.y]);
            newBonusTypes.Add(bonusTypes != null ? bonusTypes[pos.x, pos.y] : BonusCell.None);
            // Free cells get false here and empty slots get true, so after the swap each flag
            // tells whether its new home becomes an empty slot.
            newEmpty.Add(originallyEmpty != null && originallyEmpty[pos.x, pos.y] && taken[pos.x, pos.y]);
        }
        // Swaps from the last index down, with a partner index from NextShuffleRandom(i + 1).
        // Value, bonus type and empty flag move as one triple.
        for (int i = newValues.Count - 1; i > 0; i--)
        {
            int j = NextShuffleRandom(i + 1);
            (newValues[i], newValues[j]) = (newValues[j], newValues[i]);
            (newBonusTypes[i], newBonusTypes[j]) = (newBonusTypes[j], newBonusTypes[i]);
            (newEmpty[i], newEmpty[j]) = (newEmpty[j], newEmpty[i]);
        }
        var bounces = new List<Coroutine>();
        for (int i = 0; i < shuffledCells.Count; i++)
        {
            Vector2Int pos = shuffledCells[i];
            // These bounce delays come from UnityEngine.Random and affect only timing, not which
            // content lands where.
            float delay = UnityEngine.Random.Range(0f, 0.15f);
            bounces.Add(StartCoroutine(BounceCellAndSetContent(pos.x, pos.y, newValues[i], newBonusTypes[i], newEmpty[i], delay)));
        }
        foreach (Coroutine bounce in bounces)
        {
            yield return bounce;
        }
        // After every bounce finishes, positions and scales are reset to the exact grid, so no
        // animation drift is left behind.
        SnapAllCellsToGrid();
    }
    /// <summary>
    /// Puts each cell at its grid spot on a board centred on the origin, with rows running
    /// downward. For example, 3 columns of width 100 and spacing 10 give boardWidth 320 and column
    /// x values of -110, 0 and 110.
    /// </summary>
    private void SnapAllCellsToGrid()
    {
        if (cells == null || board == null)
        {
            return;
        }
        float boardWidth = columns * cellSize.x + (columns - 1) * cellSpacing.x;
        float boardHeight = rows * cellSize.y + (rows - 1) * cellSpacing.y;
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                NumberMatrixCell cell = cells[row, column];
                if (cell == null)
                {
                    continue;
                }
                RectTransform rt = cell.RectTransform;
                rt.anchoredPosition = new Vector2(
                    -boardWidth * 0.5f + cellSize.x * 0.5f + column * (cellSize.x + cellSpacing.x),
                    boardHeight * 0.5f - cellSize.y * 0.5f - row * (cellSize.y + cellSpacing.y));
                rt.localScale = Vector3.one;
            }
        }
    }
    /// <summary>
    /// Starts the player's ultimate only on the player's turn, while the game runs, when the
    /// ultimate is ready and while the turn is still in Selecting. Any other click is ignored.
    /// </summary>
    private void HandlePlayerUltimateClick()
    {
        if (!currentIsPlayer || gameOver)
        {
            return;
        }
        if (!PlayerUltimateReady)
        {
            return;
        }
        if (_turnPhase != TurnPhase.Selecting)
        {
            return;
        }
        StartCoroutine(UsePlayerUltimate());
    }
    /// <summary>
    /// Moving to Resolving makes repeat clicks fail the Selecting check. The captured id lets the
    /// method stop after the effect if NewGame ran in the meantime.
    /// </summary>
    private IEnumerator UsePlayerUltimate()
    {
        int id = gameId;
        _turnPhase = TurnPhase.Resolving;
        var granter = FindGrantedPlayerUltimateOpponent();
        Sprite icon = granter != null ? granter.ultimateIconSprite : null;
        // Uses the granter's shuffle sound when it has one and otherwise the CPU's. With no
        // granter, the effect receives an empty id.
        AudioClip sound = granter != null && granter.ultimateShuffleSound != null ? granter.ultimateShuffleSound : _cpuUltimateShuffleSound;
        yield return PlayUltimateEffect(granter != null ? granter.ultimateId : "", sound, true, icon);
        if (id != gameId || gameOver)
        {
            yield break;
        }
        // The cooldown restarts only after the effect has finished and the game is still the same.
        _playerUltimateCooldownRemaining = PlayerUltimateCooldownTurns;
        DiscoverUltimate(granter != null ? granter.ultimateId : "");
        UpdateUltimateCooldownUI();
        FinishUltimateAsTurn(id);
    }
    /// <summary>
    /// Records the ultimate as a move in the history, notifies listeners and then passes the turn.
    /// History and events come before the turn flips, so wasPlayer and the ability name describe
    /// whoever used the ultimate.
    /// </summary>
    private void FinishUltimateAsTurn(int id)
    {
        if (id != gameId || gameOver)
        {
            return;
        }
        _moveHistory.Add(new MoveRecord
        {
            wasPlayer = currentIsPlayer,
            wasUltimateAbility = true,
            abilityName = CurrentUltimateName(currentIsPlayer)
        });
        OnMoveHistoryChanged?.Invoke();
        OnUltimateTurnCompleted?.Invoke(currentIsPlayer);
        // Checked before the flip, so in a bonus level the player's ultimate ends the game at
        // once.
        if (BonusExcursionEndsNow())
        {
            _turnPhase = TurnPhase.Intro;
            EndGame();
            return;
        }
        currentIsPlayer = !currentIsPlayer;
        UpdateUI();
        // If the new mover has no valid move, the game ends instead of starting a turn.
        if (!HasValidMove())
        {
            _turnPhase = TurnPhase.Intro;
            EndGame();
            return;
        }
        MoveCursorToCurrentPlayerPosition();
        BeginTurn(id);
    }
    private bool BonusExcursionEndsNow()
    {
        // In bonus-level mode, any moment when the player is to move counts as the end of the
        // excursion.
        return bonusLevelMode && currentIsPlayer;
    }
#pragma warning disable 67
    public event Action OnFinalMoveChosen;
#pragma warning restore 67

    /// <summary>
    /// Whether playing the given cell leaves the next mover no free cell on their axis,
    /// so the game ends right after it. Ultimate and teleport cells never count as final.
    /// </summary>
    private bool IsCertainlyFinalMove(int row, int column)
    {
        // In a bonus excursion with the player to move, every move counts as final.
        if (BonusExcursionEndsNow())
        {
            return true;
        }
        int selBonus = bonusTypes != null ? bonusTypes[row, column] : BonusCell.None;
        if (selBonus == BonusCell.Ultimate || selBonus == BonusCell.Teleport)
        {
            return false;
        }
        // Works out the next mover's axis. After a CPU move the player moves next, along the row
        // when playerHorizontal is set; after a player move the CPU moves next, on the other axis.
        // For example, a CPU at move, with playerHorizontal true and only the chosen cell free in
        // that row, returns true.
        if (!currentIsPlayer ? playerHorizontal : !playerHorizontal)
        {
            for (int c = 0; c < columns; c++)
            {
                if (c != column && !taken[row, c])
                {
                    return false;
                }
            }
        }
        else
        {
            for (int r = 0; r < rows; r++)
            {
                if (r != row && !taken[r, column])
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Runs the CPU's ultimate: chatter, the effect, a full cooldown restart, a steady star, a
    /// discovery record and a HUD refresh. It does not pass the turn itself.
    /// </summary>
    private System.Collections.IEnumerator UseCpuUltimate(int id)
    {
        PlayInGameChatter(speechUltimate);
        yield return PlayUltimateEffect(_cpuUltimateId, _cpuUltimateShuffleSound);
        _cpuUltimateCooldownRemaining = _cpuUltimateCooldownTurns;
        SetStarBlinking(cpuUltimateStar, false, ref _ultimateStarBlinkRoutine);
        DiscoverUltimate(_cpuUltimateId);
        UpdateUltimateCooldownUI();
    }
    /// <summary>
    /// Bounces one cell along a sine arc over 0.3 s. The cell rises up to 20 units and grows to
    /// 1.25× at the peak, then returns to the position and scale it had at the start.
    /// </summary>
    private IEnumerator BounceCellAndSetContent(int row, int column, int newValue, int newBonusType, bool newIsEmpty, float startDelay)
    {
        if (startDelay > 0f)
        {
            yield return new WaitForGameSeconds(startDelay);
        }
        if (cells == null || cells[row, column] == null)
        {
            yield break;
        }
        var cell = cells[row, column];
        RectTransform rt = cell.RectTransform;
        Vector2 basePos = rt.anchoredPosition;
        Vector3 baseScale = rt.localScale;
        float duration = 0.3f;
        float jumpHeight = 20f;
        float elapsed = 0f;
        bool valueSwapped = false;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float wave = Mathf.Sin(t * Mathf.PI);
            rt.anchoredPosition = basePos + new Vector2(0f, jumpHeight * wave);
            rt.localScale = baseScale * (1f + 0.25f * wave);
            // The content swaps once, when t reaches the midpoint at the top of the arc, so the
            // change is hidden by the motion. Board arrays and the cell view change together.
            if (!valueSwapped && t >= 0.5f)
            {
                values[row, column] = newValue;
                if (bonusTypes != null)
                {
                    bonusTypes[row, column] = newBonusType;
                }
                if (originallyEmpty != null)
                {
                    originallyEmpty[row, column] = newIsEmpty;
                }
                // Empty slots stay taken, and every other shuffled cell becomes free, whatever it
                // held before.
                taken[row, column] = newIsEmpty;
                cell.Initialize(newValue);
                cell.SetBonusIcon(GetBonusIconFor(newBonusType), newBonusType, sharedHoverTooltipPrefab);
                cell.SetState(newIsEmpty, false, currentIsPlayer);
                valueSwapped = true;
            }
            yield return null;
        }
        rt.anchoredPosition = basePos;
        rt.localScale = baseScale;
    }
    /// <summary>
    /// Loops until stopped, moving the alpha between 0.3 and 1 at ultimateStarBlinkSpeed cycles per
    /// game second. At a speed of 1, the star completes one pulse each second.
    /// </summary>
    private IEnumerator UltimateStarBlinkRoutine(GameObject star)
    {
        Graphic img = star != null ? star.GetComponent<Graphic>() : null;
        if (img == null)
        {
            yield break;
        }
        while (true)
        {
            float pulse = (Mathf.Sin(GameClock.Time * ultimateStarBlinkSpeed * Mathf.PI * 2f) + 1f) * 0.5f;
            Color c = img.color;
            c.a = Mathf.Lerp(0.3f, 1f, pulse);
            img.color = c;
            yield return null;
        }
    }
    /// <summary>
    /// The routine is passed by ref so that the caller's field always tracks the running blink.
    /// Stopping clears that field and restores full alpha. Starting happens only when no blink runs
    /// and the star is active in the hierarchy; a later call after the star shows will start it.
    /// </summary>
    private void SetStarBlinking(GameObject star, bool blinking, ref Coroutine routine)
    {
        if (star == null)
        {
            return;
        }
        if (!blinking)
        {
            if (routine != null)
            {
                StopCoroutine(routine);
                routine = null;
            }
            Graphic img = star.GetComponent<Graphic>();
            if (img != null)
            {
                Color c = img.color;
                c.a = 1f;
                img.color = c;
            }
            return;
        }
        if (routine == null && star.activeInHierarchy)
        {
            routine = StartCoroutine(UltimateStarBlinkRoutine(star));
        }
    }
    /// <summary>
    /// For the player, the name comes from the granter's tooltip title, or "Ultimate" without a
    /// granter. For the CPU, the localized title for its id wins, then the configured name, then
    /// "Ultimate".
    /// </summary>
    private string CurrentUltimateName(bool forPlayer)
    {
        if (forPlayer)
        {
            var granter = FindGrantedPlayerUltimateOpponent();
            if (granter != null)
            {
                return granter.UltimateTooltip.Item1;
            }
            return "Ultimate";
        }
        var loc = LocalizationManager.Instance;
        if (loc != null)
        {
            string localized = loc.GetBonusTooltip(BonusCell.Ultimate, _cpuUltimateId).Item1;
            if (!string.IsNullOrEmpty(localized))
            {
                return localized;
            }
        }
        if (string.IsNullOrEmpty(_cpuUltimateName))
        {
            return "Ultimate";
        }
        return _cpuUltimateName;
    }
    /// <summary>
    /// Configures the CPU's ultimate for the coming games. A cooldownTurns of 0 gives an ultimate
    /// that is ready now with stored turns of 1. A value of 3 starts at 3 remaining. A value of -1
    /// gives no ultimate, with stored turns of 1 and 0 remaining. NewGame later overwrites the
    /// remaining count.
    /// </summary>
    public void SetUltimateConfig(int cooldownTurns, AudioClip shuffleSound, Sprite iconSprite, bool useImmediately, string ultimateName = null, string ultimateId = null)
    {
        _cpuUltimateName = ultimateName ?? "";
        _cpuUltimateId = ultimateId ?? "";
        if (LocalizationManager.Instance != null)
        {
            LocalizationManager.Instance.ActiveUltimateId = _cpuUltimateId;
        }
        // A negative cooldown means the CPU has no ultimate at all.
        _cpuHasUltimate = cooldownTurns >= 0;
        _cpuUltimateCooldownTurns = Mathf.Max(1, cooldownTurns);
        _cpuUltimateShuffleSound = shuffleSound;
        _cpuUltimateCooldownRemaining = (_cpuHasUltimate) ? Mathf.Max(0, cooldownTurns) : 0;
        _ultimateBonusBoardIcon = iconSprite;
        _cpuUltimateForceFirstUse = useImmediately;
        if (cpuUltimateStar != null)
        {
            Image img = cpuUltimateStar.GetComponent<Image>();
            if (img != null)
            {
                // The star's original sprite is captured only once. A later config without an icon
                // then restores that original rather than keeping the last opponent's icon.
                if (!_defaultCpuUltimateIconCaptured)
                {
                    _defaultCpuUltimateIcon = img.sprite;
                    _defaultCpuUltimateIconCaptured = true;
                }
                img.sprite = (iconSprite != null) ? iconSprite : _defaultCpuUltimateIcon;
            }
            var tooltip = cpuUltimateStar.GetComponent<HoverTooltip>();
            if (tooltip != null)
            {
                tooltip.tooltipPrefab = sharedHoverTooltipPrefab;
                var pair = LocalizationManager.Instance != null
                    ? LocalizationManager.Instance.GetBonusTooltip(BonusCell.Ultimate, _cpuUltimateId)
                    : ("", "");
                // The tooltip title prefers the localized text, then the given name, then
                // "Ultimate"; the second line is always the localized body.
                tooltip.SetBonusStyle(
                    !string.IsNullOrEmpty(pair.Item1) ? pair.Item1
                    : (!string.IsNullOrEmpty(ultimateName) ? ultimateName : "Ultimate"),
                    pair.Item2);
            }
        }
        UpdateUltimateCooldownUI();
    }
    /// <summary>
    /// Resets all per-game state, deals and builds a board, picks the start cell and begins the
    /// first turn.
    /// </summary>
    public void NewGame()
    {
        StopAllCoroutines();
        // The CPU starts ready only when set to fire immediately; otherwise it waits a full
        // cooldown.
        _cpuUltimateCooldownRemaining = _cpuUltimateForceFirstUse ? 0 : _cpuUltimateCooldownTurns;
        _playerHasUltimate = ResolvePlayerHasUltimate();
        _playerUltimateCooldownRemaining = PlayerUltimateCooldownTurns;
        // StopAllCoroutines has already halted the blinks, but the fields still hold them.
        // Clearing them here lets SetStarBlinking start new blinks later.
        SetStarBlinking(cpuUltimateStar, false, ref _ultimateStarBlinkRoutine);
        SetStarBlinking(playerUltimateStar, false, ref _playerUltimateStarBlinkRoutine);
        UpdateUltimateCooldownUI();
        ClearFlyClones();
        // Raising the id makes every coroutine still holding the old id give up before it touches
        // this board.
        gameId++;
        // A fresh shuffle seed for every new board, unless one was injected beforehand.
        if (!_shuffleSeedInjected)
        {
            _shuffleSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        }
        _shuffleSeedInjected = false;
        // The shuffle generator is rebuilt from the seed on every game, so an injected seed
        // replays the same shuffle sequence.
        _shuffleRng = new System.Random(_shuffleSeed);
        gameOver = false;
        _turnPhase = TurnPhase.Intro;
        outroDialogueShowing = false;
        // Injected start scores apply to this game only and are reset to 0 right after.
        playerScore = _injectedStartPlayerScore;
        cpuScore = _injectedStartCpuScore;
        _bonusScoreDisplayOffset = bonusLevelMode ? _injectedBonusScoreDisplayOffset : 0;
        _injectedBonusScoreDisplayOffset = 0;
        _injectedStartPlayerScore = 0;
        _injectedStartCpuScore = 0;
        // The move history is kept across a bonus excursion and cleared otherwise.
        if (!bonusExcursionActive)
        {
            _moveHistory.Clear();
        }
        // Drop any leftover board-shake offset so the fresh board starts at rest.
        if (_activeBoardShakes > 0 && board != null)
        {
            board.anchoredPosition = _boardShakeRestPos;
        }
        _activeBoardShakes = 0;
        _cpuAnnouncedWinningLine = false;
        if (_gameOverSequenceRoutine != null)
        {
            StopCoroutine(_gameOverSequenceRoutine);
            _gameOverSequenceRoutine = null;
        }
        ResetAllGameOverLinesVisibility(true);
        GenerateBoard();
        ClearBoard();
        BuildBoard();
        SetupRules();
        // The log runs after SetupRules, so it reports the first mover and axis as set up for this
        // board.
        DebugUtils.Log("[NUMBER MATRIX] New game #{0} started. Board {1}x{2}, values {3}..{4}, difficulty {5}, first turn: {6}, player axis: {7}.",
            gameId, rows, columns, minValue, maxValue, difficulty, currentIsPlayer ? "PLAYER" : "CPU", playerHorizontal ? "HORIZONTAL" : "VERTICAL");
        // The start cell is either injected or random. If it is taken and that is not allowed, the
        // first free cell in row-major order replaces it; with no free cell, the start stays put.
        currentRow = _injectedStartRow ?? UnityEngine.Random.Range(0, rows);
        currentColumn = _injectedStartColumn ?? UnityEngine.Random.Range(0, columns);
        if (taken[currentRow, currentColumn] && !_injectedStartAllowTaken)
        {
            bool foundStart = false;
            for (int row = 0; row < rows && !foundStart; row++)
            {
                for (int column = 0; column < columns && !foundStart; column++)
                {
                    if (!taken[row, column])
                    {
                        currentRow = row;
                        currentColumn = column;
                        foundStart = true;
                    }
                }
            }
        }
        // Both cursors begin on the start cell.
        playerCursorRow = currentRow;
        playerCursorColumn = currentColumn;
        cpuCursorRow = currentRow;
        cpuCursorColumn = currentColumn;
        // Injected boards/moves are one-shot: consume them now so the next
        // NewGame() deals a fresh board instead of replaying this one.
        _injectedBoardValues = null;
        _injectedBoardBonusTypes = null;
        _injectedBoardPreTaken = null;
        _injectedStartRow = null;
        _injectedStartColumn = null;
        _injectedStartAllowTaken = false;
        _injectedStartIsPlayer = null;
        _injectedStartPlayerHorizontal = null;
        _injectedExplicitValues = null;
        _injectedExplicitPreTaken = null;
        // One suppression skips exactly one HUD score refresh.
        if (_suppressHudScoreResetOnce)
        {
            _suppressHudScoreResetOnce = false;
        }
        else
        {
            RefreshScoreTextsImmediate();
        }
        UpdateUI();
        MoveCursorToCurrentPlayerPosition();
        OnNewGameStarted?.Invoke();
        // The first turn is started with the new id.
        BeginTurn(gameId);
    }
}
