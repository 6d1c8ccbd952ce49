/*
 * Holds the game's public events, replay level advancing, resets of per-level presentation state,
 * and the animations for matrix bonus cells. PlayMatrixBonusEffect picks an effect by bonus type.
 * Some effects also change game state: the swap flips the player's axis, the finish sets a pending
 * flag, and the conversion and lightning effects flip the signs of remaining numbers. Each effect
 * builds temporary UI objects beside the board cells, moves them each frame with
 * GameClock.DeltaTime, and destroys them at the end. Visual jitter uses _matrixVisualRandom, while
 * the lightning's target count and order use NextShuffleRandom.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class NumberMatrixGame : MonoBehaviour
{
    public event System.Action<bool> OnGameEnded;
    public event System.Action<int, int> OnCellTaken;
    public event System.Action<int, int, bool> OnTurnCompleted;
    public event System.Action<bool> OnUltimateTurnCompleted;
    public event System.Action OnMoveHistoryChanged;
    public event System.Action OnNewGameStarted;
    public event System.Action<bool> OnTurnChanged;
    public event System.Action<bool> OnGameOverRevealComplete;
    public event System.Action OnTestLevelFinished;
    public event System.Action<bool> OnGameOverCleanup;
    public event System.Action<int> OnTotalScoreReadyForHud;
    public event System.Action OnReplayTeleportTaken;
    public event System.Action OnReplayBonusSegmentEnded;

    /// <summary>
    /// Does nothing outside replay mode or without a driver. If the driver has another level, the
    /// HUD score reset is suppressed and the driver prepares that level before NewGame runs, so the
    /// new game starts from it. Otherwise the driver is told the replay has finished.
    /// </summary>
    public void AdvanceReplaySegment()
    {
        if (!replayMode || ReplayDriver == null) return;
        if (ReplayDriver.HasNextLevel)
        {
            SuppressNextHudScoreReset();
            ReplayDriver.PrepareNextLevel();
            NewGame();
        }
        else
        {
            ReplayDriver.NotifyReplayFinished();
        }
    }

    /// <summary>
    /// StopAllCoroutines ends every coroutine running on this component, including bonus effects
    /// still playing. The turn phase and flags are then reset and game audio is stopped.
    /// </summary>
    public void CancelLevelPresentation()
    {
        StopAllCoroutines();
        ResetTransientState();
        if (audio != null) audio.StopGameAudio();
    }

    /// <summary>
    /// Returns the turn phase to Intro and clears the outro, game-over and reveal-skip flags. It
    /// also hides the ultimate message, puts it back at its rest position, and resets the game-over
    /// lines with true.
    /// </summary>
    public void ResetTransientState()
    {
        _turnPhase = TurnPhase.Intro;
        outroDialogueShowing = false;
        gameOver = false;
        _gameOverScoreRevealSkipRequested = false;
        if (messageUltimateImage != null) messageUltimateImage.gameObject.SetActive(false);
        if (messageUltimateImage != null) messageUltimateImage.rectTransform.anchoredPosition = _ultimateMessageRestPos;
        ResetAllGameOverLinesVisibility(true);
    }
    /// <summary>
    /// Over 0.8 s the tile drifts 100 units sideways (left for even index, right for odd) and
    /// rotates up to 150 degrees. It rises a little on a sine arc, then falls by distance*t², so it
    /// speeds up as it drops. The distance is the parent's height (1080 if there is no
    /// RectTransform parent) plus |from.y| plus 200. For example, height 1080 and from.y = -300
    /// give 1580, so the tile ends below the parent. The loop stops early if the tile is destroyed.
    /// Group must not be null.
    /// </summary>
    private IEnumerator DropKittyTile(RectTransform tile, CanvasGroup group, Vector2 from, int index)
    {
        const float Duration = 0.8f;
        float elapsed = 0f;
        float side = index % 2 == 0 ? -1f : 1f;
        RectTransform parent = tile.parent as RectTransform;
        float distance = (parent != null ? parent.rect.height : 1080f) + Mathf.Abs(from.y) + 200f;
        while (elapsed < Duration && tile != null)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / Duration);
            tile.anchoredPosition = from + new Vector2(side * 100f * t, 35f * Mathf.Sin(t * Mathf.PI) - distance * t * t);
            tile.localRotation = Quaternion.Euler(0f, 0f, side * 150f * t);
            // Alpha stays at 1 until t = 0.5, then eases to 0 at t = 1.
            group.alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, t));
            yield return null;
        }
        if (tile != null) Destroy(tile.gameObject);
    }
    // Bonus-only random helpers. They do not touch the shared gameplay RNG streams.
    private float BonusVisualRange(float min, float max)
    {
        // Maps NextDouble, which is in [0,1), linearly onto [min,max).
        return Mathf.Lerp(min, max, (float)_matrixVisualRandom.NextDouble());
    }

    private static int InvertNumber(int value)
    {
        // Negating int.MinValue has no int result, so it maps to int.MaxValue instead. Otherwise 7
        // becomes -7 and -3 becomes 3.
        return value == int.MinValue ? int.MaxValue : -value;
    }

    /// <summary>
    /// Collects cells still in play, in row-major order, as (row, column). Taken cells, cells that
    /// started empty and bonus cells (bonusTypes &gt;= 0) are skipped. With negativesOnly, only
    /// values below zero count; otherwise any nonzero value counts.
    /// </summary>
    private List<Vector2Int> RemainingNumberCells(bool negativesOnly)
    {
        List<Vector2Int> cells = new List<Vector2Int>();
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
            {
                if (taken[row, column] || (originallyEmpty != null && originallyEmpty[row, column]) ||
                    (bonusTypes != null && bonusTypes[row, column] >= 0)) continue;
                if (negativesOnly ? values[row, column] < 0 : values[row, column] != 0) cells.Add(new Vector2Int(row, column));
            }
        return cells;
    }

    /// <summary>
    /// An unknown type plays nothing and ends at once. Each branch finishes only after its
    /// animation completes.
    /// </summary>
    private IEnumerator PlayMatrixBonusEffect(int type, int row, int column)
    {
        if (type == LevelData.SwapBonusTypeIndex)
        {
            PlaySound(Sounds.swapAxis);
            yield return PlaySwapAxis(row, column);
            // The axis is flipped only after PlaySwapAxis has finished, and the turn is marked as
            // kept.
            playerHorizontal = !playerHorizontal;
            _swapBonusKeepsTurn = true;
        }
        else if (type == LevelData.FinishBonusTypeIndex)
        {
            // The pending flag is set before the pulse starts, so it is already set while the flag
            // animates.
            _finishBonusPending = true;
            PlaySound(Sounds.finishFlag);
            yield return PlayMatrixBonusPulse(row, column, finishBonusIcon);
        }
        else if (type == LevelData.ConvertBonusTypeIndex)
        {
            PlaySound(Sounds.convertNumbers);
            yield return PlayNumberConversion();
        }
        else if (type == LevelData.PawBonusTypeIndex)
        {
            yield return PlayKittyPawsEffect(Sounds.kittyPawBonus, false, pawBonusIcon);
        }
        else if (type == LevelData.LightningBonusTypeIndex)
        {
            // Only negative remaining numbers are targets. The count is 3 plus
            // NextShuffleRandom(3), capped by how many targets exist, so an empty list strikes
            // nothing.
            List<Vector2Int> targets = RemainingNumberCells(true);
            int count = Mathf.Min(targets.Count, 3 + NextShuffleRandom(3));
            for (int i = 0; i < count; i++) // Fisher–Yates; no allocation or LINQ sort/shuffle garbage.
            {
                // Only the first count entries are shuffled. Each picks a random entry from those
                // not yet chosen, which is enough to choose the strike order.
                int j = i + NextShuffleRandom(targets.Count - i);
                Vector2Int t = targets[j];
                targets[j] = targets[i];
                targets[i] = t;
            }
            List<Coroutine> strikes = new List<Coroutine>();
            float previousPitch = 0f;
            for (int i = 0; i < count; i++)
            {
                // Each strike runs as its own coroutine, so with gaps of 0.07–0.30 s the strikes
                // overlap.
                if (i > 0) yield return new WaitForGameSeconds(BonusVisualRange(0.07f, 0.30f));
                Vector2Int target = targets[i];
                // Each arc gets its own pitch; a roll too close to the previous one is
                // re-rolled so repeated thunder does not sound like a broken record.
                float pitch = BonusVisualRange(0.78f, 1.25f);
                // The first roll is never re-rolled, because previousPitch starts at 0 and the
                // lowest pitch is 0.78. Example: previous 0.95 and roll 1.00 differ by 0.05, and
                // since 0.95 < 1 the pitch is re-rolled in 1.10–1.25. Previous 1.15 and roll 1.20
                // re-roll in 0.78–0.93.
                if (Mathf.Abs(pitch - previousPitch) < 0.1f)
                    pitch = previousPitch < 1f ? BonusVisualRange(1.10f, 1.25f) : BonusVisualRange(0.78f, 0.93f);
                previousPitch = pitch;
                strikes.Add(StartCoroutine(StrikeNumber(target.x, target.y, pitch)));
            }
            // Waits for every strike, so the bonus effect ends only when the last bolt is gone.
            foreach (Coroutine strike in strikes) yield return strike;
        }
    }

    /// <summary>
    /// Creates a centred UI image under parent. It has raycastTarget off, so the effect never
    /// catches clicks meant for cells below it. A null sprite draws a plain coloured rectangle,
    /// which the lightning flash and sparks rely on.
    /// </summary>
    private static Image BonusEffectImage(Transform parent, string name, Sprite sprite, Vector2 position, Vector2 size)
    {
        Image image = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
        image.rectTransform.SetParent(parent, false);
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = Vector2.one * 0.5f;
        image.rectTransform.anchoredPosition = position;
        image.rectTransform.sizeDelta = size;
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    private IEnumerator PlaySwapAxis(int row, int column)
    {
        if (cells == null)
        {
            yield break;
        }

        if (cells[row, column] == null)
            yield break;

        RectTransform selectedRT = cells[row, column].RectTransform;
        GameObject effectGO = new GameObject("MatrixBonusEffect_Swap", typeof(RectTransform));
        RectTransform effectRT = (RectTransform)effectGO.transform;
        effectRT.SetParent(selectedRT.parent, false);
        effectRT.anchorMin = effectRT.anchorMax = Vector2.one * 0.5f;
        effectRT.anchoredPosition = selectedRT.anchoredPosition;

        bool horizontal = IsHorizontalTurn();
        float stepX = cellSize.x + cellSpacing.x;
        float stepY = cellSize.y + cellSpacing.y;
        float hMin = -column * stepX, hMax = (columns - column - 1) * stepX;
        float vMin = -(rows - row - 1) * stepY, vMax = row * stepY;
        // The markers use the cell's turn glow colour blended 65% toward white. Without a glow
        // image they use the current side's cursor base colour.
        Image originalGlow = cells[row, column].TurnHighlight(currentIsPlayer);
        Color tint = Color.Lerp(originalGlow != null ? originalGlow.color :
            (currentIsPlayer ? playerCursorStyle : cpuCursorStyle).baseColor, Color.white, 0.65f);
        // Highlights on every cell are switched off, so only the moving markers show the line.
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
                if (cells[r, c] != null) cells[r, c].SetHighlightOnly(false, currentIsPlayer);

        List<Image> markers = new List<Image>();
        // Uses enough markers for the longer axis and spaces them evenly from start to end. A
        // single marker sits at the midpoint.
        int markerCount = Mathf.Max(rows, columns);
        for (int i = 0; i < markerCount; i++)
        {
            Image marker = BonusEffectImage(effectRT, "TurningHighlight", originalGlow != null ? originalGlow.sprite : null, Vector2.zero, selectedRT.rect.size);
            Outline outline = marker.gameObject.AddComponent<Outline>();
            outline.effectColor = currentIsPlayer ? new Color(1f, .9f, .25f, .95f) : new Color(.4f, .9f, 1f, .95f);
            outline.effectDistance = new Vector2(2.5f, -2.5f);
            markers.Add(marker);
        }

        Image arrows = BonusEffectImage(effectRT, "SwapArrows", swapBonusIcon, Vector2.zero, selectedRT.rect.size * .9f);
        float elapsed = 0f;
        const float duration = .72f;
        try
        {
            while (elapsed < duration)
            {
                elapsed += GameClock.DeltaTime;
                float t = Mathf.Clamp01(elapsed / duration), e = Mathf.SmoothStep(0, 1, t);
                // For a horizontal turn the container turns 0→90 degrees while the span eases from
                // the column offsets to the row offsets. A vertical turn does the reverse.
                effectRT.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(horizontal ? 0 : 90, horizontal ? 90 : 0, e));
                float start = Mathf.Lerp(horizontal ? hMin : vMin, horizontal ? vMin : hMin, e);
                float end = Mathf.Lerp(horizontal ? hMax : vMax, horizontal ? vMax : hMax, e);
                for (int i = 0; i < markerCount; i++)
                {
                    markers[i].rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(start, end, markerCount <= 1 ? .5f : i / (float)(markerCount - 1)), 0);
                    // Markers stay fully opaque until t = 0.94 and then fade quickly.
                    markers[i].color = new Color(tint.r, tint.g, tint.b, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.94f, 1f, t)));
                }
                arrows.color = new Color(1, 1, 1, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.8f, 1f, t)));
                // The arrow icon grows to 1.4x at mid-effect and fades over the last 20%.
                arrows.rectTransform.localScale = Vector3.one * (1f + .4f * Mathf.Sin(Mathf.PI * t));
                yield return null;
            }
        }
        finally
        {
            if (effectGO != null) Destroy(effectGO); // also removes the temporary turning highlights
        }
    }

    /// <summary>
    /// Spins a swirl of 64 sparkles over the board while every remaining nonzero number cell gets
    /// its own conversion to its negated value. The delay (row+column)*0.035 s sends a diagonal
    /// wave from the top-left corner.
    /// </summary>
    private IEnumerator PlayNumberConversion()
    {
        if (board == null)
            yield break;

        GameObject effectGO = new GameObject("MatrixBonusEffect_Magic", typeof(RectTransform));
        RectTransform effectRT = (RectTransform)effectGO.transform;
        effectRT.SetParent(board, false);
        effectRT.anchorMin = effectRT.anchorMax = Vector2.one * 0.5f;
        effectRT.anchoredPosition = Vector2.zero;
        List<Image> motes = new List<Image>();
        for (int i = 0; i < 64; i++)
        {
            motes.Add(BonusEffectImage(effectRT, "MagicSparkle", BonusIdleAnimation.SparkleSprite(), Vector2.zero, Vector2.one * 24f));
        }

        List<Coroutine> routines = new List<Coroutine>();
        foreach (Vector2Int target in RemainingNumberCells(false))
        {
            routines.Add(StartCoroutine(ConvertNumberWithSparkles(target.x, target.y, InvertNumber(values[target.x, target.y]), (target.x + target.y) * .035f)));
        }

        // Lasts long enough for the last cell's delay plus 0.75 s, and at least 1.05 s. A 5x5
        // board gives 8*0.035+0.75 = 1.03, raised to 1.05. A 10x10 board gives 1.38.
        float boardDuration = Mathf.Max(1.05f, (rows + columns - 2) * .035f + .75f);
        float elapsed = 0f;
        try
        {
            while (elapsed < boardDuration)
            {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / boardDuration);
            for (int i = 0; i < motes.Count; i++)
            {
                // The golden angle (about 2.4 rad), with radius sqrt((i+0.5)/N), spreads the motes
                // evenly over a disc in a sunflower pattern.
                float angle = i * 2.399963f;
                float radius = Mathf.Sqrt((i + .5f) / motes.Count);
                Image mote = motes[i];
                // The disc is scaled to the board's width and height. It spreads from 8% to 60% of
                // that size and turns 0.9 rad over the effect.
                mote.rectTransform.anchoredPosition = new Vector2(Mathf.Cos(angle + t * .9f) * board.rect.width, Mathf.Sin(angle + t * .9f) * board.rect.height) * radius * Mathf.Lerp(.08f, .6f, t);
                float sparkle = .65f + .35f * Mathf.Sin(elapsed * 19f + i * 1.7f);
                mote.rectTransform.sizeDelta = Vector2.one * Mathf.Min(cellSize.x, cellSize.y) * (.25f + .28f * sparkle);
                mote.rectTransform.localRotation = Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg + t * 160);
                // i % 3 / 2 gives 0, 0.5 or 1, so the motes cycle through three tints from cyan to
                // pink.
                Color color = Color.Lerp(new Color(.45f, .9f, 1f), new Color(1, .65f, 1f), i % 3 / 2f);
                color.a = Mathf.Sin(Mathf.PI * t) * sparkle;
                mote.color = color;
            }
                yield return null;
            }

            // After the swirl, this waits for every cell's conversion so the bonus does not end
            // mid-bounce.
            foreach (Coroutine routine in routines)
                yield return routine;
        }
        finally
        {
            if (effectGO != null) Destroy(effectGO);
        }
    }

    /// <summary>
    /// Waits its delay, then starts the bounce that shows newValue. After 0.15 s it rings the cell
    /// with seven sparkles that spread from 28% to 75% of the cell's smaller side while turning.
    /// Ends only once the bounce coroutine has also finished.
    /// </summary>
    private IEnumerator ConvertNumberWithSparkles(int row, int column, int newValue, float delay)
    {
        if (delay > 0f)
            yield return new WaitForGameSeconds(delay);
        if (cells == null)
            yield break;

        if (cells[row, column] == null)
            yield break;

        RectTransform cellRT = cells[row, column].RectTransform;
        Coroutine bounce = StartCoroutine(BounceCellAndSetContent(row, column, newValue, -1, false, 0f));
        yield return new WaitForGameSeconds(.15f);

        GameObject effectGO = new GameObject("MatrixBonusEffect_CellMagic", typeof(RectTransform));
        RectTransform effectRT = (RectTransform)effectGO.transform;
        effectRT.SetParent(cellRT.parent, false);
        effectRT.anchorMin = effectRT.anchorMax = Vector2.one * .5f;
        List<Image> sparkles = new List<Image>();
        for (int i = 0; i < 7; i++)
        {
            sparkles.Add(BonusEffectImage(effectRT, "SignChangeSparkle", BonusIdleAnimation.SparkleSprite(), Vector2.zero, Vector2.one));
        }

        // Zero results take the bluish tint too, since only positive values get gold.
        Color tintBase = newValue > 0 ? new Color(1f, .82f, .22f) : new Color(.35f, .85f, 1f); // negative result magic is bluish
        float elapsed = 0f;
        const float duration = .58f;
        float extent = Mathf.Min(cellRT.rect.width, cellRT.rect.height);
        try
        {
            while (elapsed < duration)
            {
            elapsed += GameClock.DeltaTime;
            float burst = Mathf.Clamp01(elapsed / duration);
            // The cell position is read again each frame, so the ring follows the cell if it moves
            // during the bounce.
            effectRT.anchoredPosition = cellRT.anchoredPosition;
            for (int i = 0; i < sparkles.Count; i++)
            {
                float angle = (i * Mathf.PI * 2f / sparkles.Count) + burst * 1.6f;
                float distance = extent * Mathf.Lerp(.28f, .75f, burst);
                Image sparkle = sparkles[i];
                sparkle.rectTransform.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                sparkle.rectTransform.sizeDelta = Vector2.one * extent * (.2f + .17f * Mathf.Sin(burst * Mathf.PI + i));
                sparkle.rectTransform.localRotation = Quaternion.Euler(0, 0, burst * 120 + i * 37f);
                // Sparkles turn from white to the tint within the first third of the burst and
                // fade out with a sine curve.
                Color color = Color.Lerp(Color.white, tintBase, Mathf.Clamp01(burst * 3f));
                color.a = Mathf.Sin(burst * Mathf.PI) * .95f;
                sparkle.color = color;
            }
                yield return null;
            }

            yield return bounce;
        }
        finally
        {
            if (effectGO != null) Destroy(effectGO);
        }
    }

    // Lightning effect that reverses the cell's sign.
    private IEnumerator StrikeNumber(int row, int column, float pitch)
    {
        if (cells == null)
            yield break;

        if (cells[row, column] == null)
            yield break;

        NumberMatrixCell cell = cells[row, column];
        RectTransform parent = cell.RectTransform.parent as RectTransform;
        GameObject boltGO = new GameObject("LightningStrike", typeof(RectTransform), typeof(CanvasGroup));
        boltGO.transform.SetParent(parent, false);
        RectTransform boltRT = (RectTransform)boltGO.transform;
        boltRT.anchorMin = boltRT.anchorMax = Vector2.one * .5f;
        boltRT.pivot = Vector2.one * .5f;
        boltRT.anchoredPosition = Vector2.zero;
        CanvasGroup group = boltGO.GetComponent<CanvasGroup>();
        group.blocksRaycasts = false;

        GameObject path = new GameObject("BoltPath", typeof(RectTransform), typeof(CanvasGroup));
        path.transform.SetParent(boltGO.transform, false);
        CanvasGroup pathGroup = path.GetComponent<CanvasGroup>();

        Vector2 end = cell.RectTransform.anchoredPosition;
        // The bolt starts up to 140 units to either side of the target and 60–170 units above the
        // parent's top edge.
        Vector2 start = new Vector2(end.x + BonusVisualRange(-140f, 140f), parent.rect.yMax + BonusVisualRange(60f, 170f));
        Vector2 previous = start;
        // Segment count is the bolt length divided by a random 35–60 step, kept between 6 and 18.
        // For example, 700 units with a 50 step gives 14 segments.
        int segments = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(start, end) / BonusVisualRange(35f, 60f)), 6, 18);
        for (int i = 1; i <= segments; i++)
        {
            Vector2 point = Vector2.Lerp(start, end, i / (float)segments);
            // The final point is not jittered, so the bolt lands exactly on the cell centre.
            if (i < segments) point.x += BonusVisualRange(-48f, 48f);
            // Three segments of decreasing width are stacked on the same path to form a blue halo,
            // a pale body and a white core.
            AddBoltSegment(path.transform, previous, point, 17f, new Color(.15f, .65f, 1f, .65f));
            AddBoltSegment(path.transform, previous, point, 7f, new Color(.8f, .95f, 1f));
            AddBoltSegment(path.transform, previous, point, 3f, Color.white);
            // Each inner point has a 45% chance of a two-part fork that drops to one side. Its
            // midpoint is bent back 20 units and up 12.
            if (i < segments && _matrixVisualRandom.NextDouble() < .45)
            {
                float side = _matrixVisualRandom.Next(2) == 0 ? -1f : 1f;
                Vector2 forkEnd = point + new Vector2(side * BonusVisualRange(40f, 100f), -BonusVisualRange(35f, 100f));
                Vector2 forkMid = Vector2.Lerp(point, forkEnd, .55f) + new Vector2(-side * 20f, 12f);
                AddBoltSegment(path.transform, point, forkMid, 8f, new Color(.3f, .8f, 1f, .8f));
                AddBoltSegment(path.transform, forkMid, forkEnd, 4f, Color.white);
            }
            previous = point;
        }

        if (audio != null) audio.PlayLayeredSfx(Sounds.lightningStrike, pitch);
        Image flash = BonusEffectImage(boltGO.transform, "ImpactFlash", null, end, cell.RectTransform.rect.size * .9f);
        const int sparkCount = 18;
        Image[] sparks = new Image[sparkCount];
        Vector2[] velocities = new Vector2[sparkCount];
        float[] lifetimes = new float[sparkCount];
        float[] gravities = new float[sparkCount];
        float size = Mathf.Min(cell.RectTransform.rect.width, cell.RectTransform.rect.height);
        for (int i = 0; i < sparkCount; i++)
        {
            float angle = BonusVisualRange(0f, Mathf.PI * 2f);
            velocities[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size * BonusVisualRange(1.6f, 3.8f);
            lifetimes[i] = BonusVisualRange(.22f, .48f);
            gravities[i] = size * BonusVisualRange(2f, 4.5f);
            sparks[i] = BonusEffectImage(boltGO.transform, "ImpactSpark", null, end, new Vector2(BonusVisualRange(7f, 15f), BonusVisualRange(2f, 4f)));
        }

        Vector2 restPosition = cell.RectTransform.anchoredPosition;
        Vector3 restScale = cell.RectTransform.localScale;
        values[row, column] = InvertNumber(values[row, column]);
        cell.Initialize(values[row, column]);
        cell.SetState(false, false, currentIsPlayer);

        float elapsed = 0f;
        const float duration = .5f;
        try
        {
            while (elapsed < duration)
            {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // Shake amplitude starts at 6 units and falls off with (1-t)².
            float shake = 6f * Mathf.Pow(1f - t, 2f);
            cell.RectTransform.anchoredPosition = restPosition + new Vector2(Mathf.Sin(t * 95f), Mathf.Sin(t * 137f)) * shake;
            // The scale bump peaks at t = 1/6 and is back to rest by t = 1/3.
            cell.RectTransform.localScale = restScale * (1f + .16f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t * 3f)));
            // The bolt shows for only 0.24 s. It flickers to 30% alpha whenever sin(elapsed*95)
            // drops below -0.2.
            pathGroup.alpha = Mathf.Clamp01(1f - elapsed / .24f) * (Mathf.Sin(elapsed * 95f) > -.2f ? 1f : .3f);
            // The impact flash fades within the first 0.09 s.
            flash.color = new Color(1f, .9f, .55f, .45f * Mathf.Clamp01(1f - elapsed / .09f));
            for (int i = 0; i < sparkCount; i++)
            {
                float age = Mathf.Clamp01(elapsed / lifetimes[i]);
                Vector2 velocity = velocities[i] + Vector2.down * gravities[i] * elapsed;
                // Each spark follows a ballistic path, end + v*t - ½g*t², and is rotated along its
                // current velocity. Its alpha reaches 0 at its own lifetime, so sparks vanish
                // before the 0.5 s loop ends.
                sparks[i].rectTransform.anchoredPosition = end + velocities[i] * elapsed + Vector2.down * (.5f * gravities[i] * elapsed * elapsed);
                sparks[i].rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg);
                Color color = Color.Lerp(new Color(1f, 1f, .85f), new Color(1f, .5f, .05f), age);
                color.a = 1f - age;
                sparks[i].color = color;
            }
                yield return null;
            }
        }
        finally
        {
            if (cell != null) // always restore the cell's rest position and scale
            {
                cell.RectTransform.anchoredPosition = restPosition;
                cell.RectTransform.localScale = restScale;
            }
            if (boltGO != null) Destroy(boltGO);
        }
    }

    /// <summary>
    /// Draws a straight segment as a rectangle centred between the two points. Its length is their
    /// distance, its height is width, and it is rotated to the direction from→to. Example: (0,0) to
    /// (30,40) gives centre (15,20), length 50 and about 53.1 degrees.
    /// </summary>
    private static void AddBoltSegment(Transform parent, Vector2 from, Vector2 to, float width, Color color)
    {
        GameObject segment = new GameObject("Bolt", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        RectTransform rt = (RectTransform)segment.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = Vector2.one * .5f;
        rt.pivot = Vector2.one * .5f;
        rt.anchoredPosition = (from + to) * .5f;
        rt.sizeDelta = new Vector2(Vector2.Distance(from, to), width);
        rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg);
        Image image = segment.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Shows icon over the cell at 70% of its size and pulses it. The finish icon gets a waving
    /// flag and a 1.25 s swell to 2.4x with a wobble. Other icons last 0.4 s, swell to 1.5x and
    /// fade out linearly. A missing grid, cell or icon plays nothing.
    /// </summary>
    private IEnumerator PlayMatrixBonusPulse(int row, int column, Sprite icon)
    {
        if (cells == null)
        {
            yield break;
        }
        if (cells[row, column] == null || icon == null) yield break;
        RectTransform cellRT = cells[row, column].RectTransform;
        GameObject go = new GameObject("MatrixBonusEffect", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(cellRT.parent, false);
        rt.anchorMin = rt.anchorMax = Vector2.one * 0.5f;
        rt.pivot = Vector2.one * 0.5f;
        rt.anchoredPosition = cellRT.anchoredPosition;
        rt.sizeDelta = cellRT.rect.size * 0.7f;
        Image image = go.GetComponent<Image>();
        image.sprite = icon;
        image.preserveAspect = true;
        image.raycastTarget = false;
        bool finish = icon == finishBonusIcon;
        BonusFlagWave flag = finish ? go.AddComponent<BonusFlagWave>() : null;
        if (flag != null) flag.Amplitude = 3.2f;
        float duration = finish ? 1.25f : 0.4f, elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            rt.localScale = Vector3.one * (1f + Mathf.Sin(t * Mathf.PI) * (finish ? 1.4f : .5f));
            // The swap icon turns 90 degrees, but for the finish icon the wobble below replaces
            // the rotation.
            if (icon == swapBonusIcon) rt.localRotation = Quaternion.Euler(0, 0, t * 90f);
            if (finish)
            {
                rt.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * Mathf.PI * 6) * 22 * Mathf.Sin(t * Mathf.PI));
                // The flag wave is driven by game time, not by the pulse's own progress.
                flag.SetTime(GameClock.Time * 2f);
            }
            // The finish icon stays opaque until t = 0.72 before fading out.
            image.color = new Color(1f, 1f, 1f, finish ? 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.72f, 1f, t)) : 1f - t);
            yield return null;
        }
        Destroy(go);
    }
}
