/*
 * Builds a number grid, lays out its cell objects, decides who moves first and which axis each
 * side uses, then runs the turn loop until no move is left. GenerateBoard fills values, taken,
 * bonusTypes and originallyEmpty; BuildBoard reads values and bonusTypes, so it needs that data
 * first. BeginTurn sends each turn to one of four paths: player selection, a forced player move,
 * the CPU coroutine, or replayed actions. Every path ends in TakeCell, which scores the cell,
 * records it, makes it the new currentRow/currentColumn, flips the side and calls BeginTurn again.
 * Coroutines carry the gameId they started with and stop once it no longer matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelvaRex;
using MelvaRex.Replay;
using MelvaRex.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using MelvaRex.Utils.Debug;
using Random = UnityEngine.Random;

/// <summary>
/// Two-player game on a number matrix.
/// One side picks free cells in the current row, the other in the current column;
/// the value of each taken cell is added to the score of the side that took it.
/// </summary>
public partial class NumberMatrixGame : MonoBehaviour
{
    /// <summary>
    /// Fills the board data from one of three sources, checked in this order: explicit injected
    /// values, injected board values, or random numbers. The first injected source found wins, and
    /// the method returns without running the random fill.
    /// </summary>
    private void GenerateBoard()
    {
        // Puts the bounds in order so the Random.Range call below gets min ≤ max. For example, 8
        // and 2 become 2 and 8.
        if (minValue > maxValue)
        {
            int tmp = minValue;
            minValue = maxValue;
            maxValue = tmp;
        }

        // Fresh arrays start as all zero or false, so no cell starts taken or marked originally
        // empty unless an injected source says so.
        values = new int[rows, columns];
        taken = new bool[rows, columns];
        bonusTypes = new int[rows, columns];
        originallyEmpty = new bool[rows, columns];

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // -1 is the "no bonus" marker used across the class, for example in TakeCell and
                // EstimateCellGain.
                bonusTypes[row, column] = -1;
            }
        }

        if (_injectedExplicitValues != null)
        {
            // Both arrays are allocated again here, which discards the -1 fill above. Every cell
            // is then set explicitly below, either to the injected bonus type or back to -1.
            bonusTypes = new int[rows, columns];
            originallyEmpty = new bool[rows, columns];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    values[row, column] = _injectedExplicitValues[row, column];
                    if (_injectedExplicitPreTaken != null)
                    {
                        taken[row, column] = _injectedExplicitPreTaken[row, column];
                    }
                    bonusTypes[row, column] = _injectedBonusTypes != null
                        ? _injectedBonusTypes[row, column]
                        : -1;
                    // A cell counts as originally empty only when the pre-taken array exists and
                    // marks it. Without that array every cell stays false.
                    originallyEmpty[row, column] = _injectedExplicitPreTaken != null && _injectedExplicitPreTaken[row, column];
                }
            }

            return;
        }

        // Unlike the explicit branch, bonus types keep the -1 fill wherever no bonus array is
        // injected. taken and originallyEmpty change only when a pre-taken array is given.
        if (_injectedBoardValues != null)
        {
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    values[row, column] = _injectedBoardValues[row, column];
                    if (_injectedBoardBonusTypes != null)
                    {
                        bonusTypes[row, column] = _injectedBoardBonusTypes[row, column];
                    }

                    if (_injectedBoardPreTaken != null)
                    {
                        taken[row, column] = _injectedBoardPreTaken[row, column];
                        originallyEmpty[row, column] = _injectedBoardPreTaken[row, column];
                    }
                }
            }

            return;
        }

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // The integer overload of Random.Range excludes its upper bound, so the +1 makes
                // maxValue reachable. With minValue -3 and maxValue 5, values run from -3 to 5.
                values[row, column] = Random.Range(minValue, maxValue + 1);
            }
        }
    }

    /// <summary>
    /// Removes every cell object under the board. Destroy takes effect later in the frame, so the
    /// children are still counted until then. It walks from the last index down.
    /// </summary>
    private void ClearBoard()
    {
        if (board == null)
        {
            return;
        }

        for (int index = board.childCount - 1; index >= 0; index--)
        {
            Destroy(board.GetChild(index).gameObject);
        }
    }

    /// <summary>
    /// Rebuilds one cell object per grid position, sizes the board to fit them, and stores them in
    /// cells for later lookup by row and column.
    /// </summary>
    private void BuildBoard()
    {
        if (board == null || cellPrefab == null)
        {
            UnityEngine.Debug.LogError("NumberMatrixGame: Board or Cell Prefab is missing.");
            return;
        }

        // DestroyImmediate removes the old children at once, so the new cells created below are
        // the only children left once this method returns.
        for (int index = board.childCount - 1; index >= 0; index--)
        {
            DestroyImmediate(board.GetChild(index).gameObject);
        }

        cells = new NumberMatrixCell[rows, columns];

        // Total size is the cells plus the gaps between them. With 4 columns, cellSize.x 100 and
        // cellSpacing.x 10, width is 400 + 30 = 430.
        float width = columns * cellSize.x + (columns - 1) * cellSpacing.x;
        float height = rows * cellSize.y + (rows - 1) * cellSpacing.y;
        board.sizeDelta = new Vector2(width, height);

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                NumberMatrixCell cell = Instantiate(cellPrefab, board);
                cell.name = $"Cell_{row}_{column}";
                cell.Initialize(values[row, column]);

                // With no bonus array, each cell gets -1, meaning no icon type.
                int bonus = bonusTypes != null ? bonusTypes[row, column] : -1;
                cell.SetBonusIcon(GetBonusIconFor(bonus), bonus, sharedHoverTooltipPrefab);

                RectTransform cellRect = cell.RectTransform;
                cellRect.anchorMin = cellRect.anchorMax = new Vector2(0.5f, 0.5f);
                cellRect.pivot = new Vector2(0.5f, 0.5f);
                cellRect.sizeDelta = cellSize;
                // Positions are measured from the board's centre. Column 0 starts at the left edge
                // and row 0 at the top, because y is subtracted. With width 430 and cellSize.x
                // 100, column 0 sits at x = -215 + 50 = -165.
                cellRect.anchoredPosition = new Vector2(
                    -width * 0.5f + cellSize.x * 0.5f + column * (cellSize.x + cellSpacing.x),
                    height * 0.5f - cellSize.y * 0.5f - row * (cellSize.y + cellSpacing.y));

                cells[row, column] = cell;
            }
        }
    }

    /// <summary>
    /// Injected start values are used only when both the starting side and the axis are given.
    /// Otherwise the serialized choices apply, and any option other than the two explicit ones is a
    /// 50/50 random draw.
    /// </summary>
    private void SetupRules()
    {
        if (_injectedStartIsPlayer.HasValue && _injectedStartPlayerHorizontal.HasValue)
        {
            currentIsPlayer = _injectedStartIsPlayer.Value;
            playerHorizontal = _injectedStartPlayerHorizontal.Value;
            return;
        }

        switch (whoStarts)
        {
            case StartPlayer.Player:
                currentIsPlayer = true;
                break;
            case StartPlayer.CPU:
                currentIsPlayer = false;
                break;
            default:
                currentIsPlayer = Random.value < 0.5f;
                break;
        }

        switch (axisAssignment)
        {
            case AxisAssignment.PlayerHorizontal:
                playerHorizontal = true;
                break;
            case AxisAssignment.PlayerVertical:
                playerHorizontal = false;
                break;
            default:
                playerHorizontal = Random.value < 0.5f;
                break;
        }
    }

    // Determines the axis of the current turn. A player's horizontal axis
    // makes the CPU vertical, and vice versa.
    private bool IsHorizontalTurn()
    {
        if (currentIsPlayer)
        {
            return playerHorizontal;
        }

        return !playerHorizontal;
    }

    /// <summary>
    /// A cell is legal when it is free and lies on the current line: the current row on a
    /// horizontal turn, or the current column on a vertical turn.
    /// </summary>
    private bool IsValidMove(int row, int column)
    {
        if (taken[row, column])
        {
            return false;
        }

        if (IsHorizontalTurn())
        {
            return row == currentRow;
        }

        return column == currentColumn;
    }

    /// <summary>
    /// Scans only the current row or column for a free cell. This gives the same answer as
    /// GetValidMoves().Count &gt; 0, without building a list.
    /// </summary>
    private bool HasValidMove()
    {
        if (IsHorizontalTurn())
        {
            for (int column = 0; column < columns; column++)
            {
                if (!taken[currentRow, column])
                {
                    return true;
                }
            }
        }
        else
        {
            for (int row = 0; row < rows; row++)
            {
                if (!taken[row, currentColumn])
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Moves the player's cursor to the hovered cell when that cell is a legal move. Pass
    /// forceRecompute to check the pointer even when the mouse has not moved this frame.
    /// </summary>
    private void UpdatePlayerCursor(bool forceRecompute = false)
    {
        if (board == null || cells == null)
        {
            return;
        }

        // Cheap no-op while the mouse is still.
        if (Mouse.current == null || (!forceRecompute && Mouse.current.delta.ReadValue() == Vector2.zero))
        {
            return;
        }

        // Screen Space Overlay canvases need a null camera for the conversion below. Other render
        // modes use the canvas's world camera.
        Canvas boardCanvas = board.GetComponentInParent<Canvas>();
        Camera uiCamera = boardCanvas != null && boardCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? boardCanvas.worldCamera
            : null;
        Vector2 pointerPosition = Mouse.current.position.ReadValue();

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                board,
                pointerPosition,
                uiCamera,
                out Vector2 localPoint))
        {
            return;
        }

        // Measured from the board's top-left corner.
        float x = localPoint.x + board.rect.width * 0.5f;
        float y = board.rect.height * 0.5f - localPoint.y;
        float stepX = cellSize.x + cellSpacing.x;
        float stepY = cellSize.y + cellSpacing.y;

        // Each step covers one cell plus its trailing gap, so a pointer over a gap maps to the
        // cell before it. With stepX 110, x = 225 gives column 2. A pointer left of or above the
        // board gives a negative index, which the range check below rejects.
        int column = Mathf.FloorToInt(x / stepX);
        int row = Mathf.FloorToInt(y / stepY);

        if (row < 0 || row >= rows || column < 0 || column >= columns)
        {
            return;
        }

        // Hovering an illegal cell leaves the cursor where it was, so it only ever rests on legal
        // cells.
        if (!IsValidMove(row, column))
        {
            return;
        }

        // The cursor has not changed cell, so the sound does not replay.
        if (row == playerCursorRow && column == playerCursorColumn)
        {
            return;
        }

        playerCursorRow = row;
        playerCursorColumn = column;
        MoveCursor(row, column);
        PlayCursorMoveSound();
    }

    /// <summary>
    /// Commits the cell under the cursor rather than under the pointer. The phase becomes Resolving
    /// before TakeCell starts.
    /// </summary>
    private void SelectPlayerCell()
    {
        int row = playerCursorRow;
        int column = playerCursorColumn;

        if (!IsValidMove(row, column))
        {
            return;
        }

        _turnPhase = TurnPhase.Resolving;
        StartCoroutine(TakeCell(row, column, gameId));
    }

    private IEnumerator CPUTurn(int id)
    {
        // Each wait below is followed by this same check, so a CPU turn started for an earlier
        // game, or one that ended meanwhile, stops instead of acting.
        if (id!=gameId) yield break;
        
        yield return new WaitForGameSeconds(cpuThinkTime);

        if (id != gameId || gameOver)
        {
            yield break;
        }

        // A pending forced first use spends the ultimate at once and clears the flag. Otherwise
        // each CPU turn with cooldown left counts it down by one and makes a normal move. Only at
        // zero cooldown can ShouldCpuUseUltimateNow choose the ultimate. A turn spent on the
        // ultimate ends through FinishUltimateAsTurn and never reaches the cell pick below.
        if (_cpuHasUltimate)
        {
            if (_cpuUltimateForceFirstUse)
            {
                _cpuUltimateForceFirstUse = false;
                OnCpuReaction?.Invoke(CpuReaction.Idea);
                yield return UseCpuUltimate(id);
                if (id != gameId || gameOver)
                {
                    yield break;
                }

                FinishUltimateAsTurn(id);
                yield break;
            }

            if (_cpuUltimateCooldownRemaining > 0)
            {
                _cpuUltimateCooldownRemaining--;
                UpdateUltimateCooldownUI();
            }
            else if (ShouldCpuUseUltimateNow(GetValidMoves()))
            {
                OnCpuReaction?.Invoke(CpuReaction.Idea);
                yield return UseCpuUltimate(id);
                if (id != gameId || gameOver)
                {
                    yield break;
                }

                FinishUltimateAsTurn(id);
                yield break;
            }
        }

        List<Vector2Int> validMoves = GetValidMoves();

        // No free cell on the CPU's line means the game ends, rather than calling ChooseCPUMove,
        // which indexes moves[0].
        if (validMoves.Count == 0)
        {
            EndGame();
            yield break;
        }

        Vector2Int target = ChooseCPUMove(validMoves);
        // The idea reaction fires before the cursor starts walking, so it shows while the CPU is
        // moving towards its pick.
        RaiseCpuIdeaIf(target);
        yield return MoveCPUCursor(target, id);

        if (id != gameId || gameOver)
        {
            yield break;
        }

        yield return new WaitForGameSeconds(cpuSelectDelay);

        if (id != gameId || gameOver)
        {
            yield break;
        }

        yield return TakeCell(target.x, target.y, id);
    }

    /// <summary>
    /// Lists the free cells on the current line in ascending column or row order.
    /// ShortestCursorPath treats that order as a circular sequence.
    /// </summary>
    private List<Vector2Int> GetValidMoves()
    {
        List<Vector2Int> moves = new List<Vector2Int>();

        if (IsHorizontalTurn())
        {
            for (int column = 0; column < columns; column++)
            {
                if (!taken[currentRow, column])
                {
                    moves.Add(new Vector2Int(currentRow, column));
                }
            }
        }
        else
        {
            for (int row = 0; row < rows; row++)
            {
                if (!taken[row, currentColumn])
                {
                    moves.Add(new Vector2Int(row, currentColumn));
                }
            }
        }

        return moves;
    }

    /// <summary>
    /// The CPU cursor uses the same step-by-step walker as the forced player cursor, and it updates
    /// cpuCursorRow and cpuCursorColumn.
    /// </summary>
    private IEnumerator MoveCPUCursor(Vector2Int target, int id)
    {
        return MoveAutomaticCursor(target, id, false);
    }

    // Walks the valid moves as one circular sequence in the cheaper direction;
    // on a tie, ascending order wins.
    private static List<Vector2Int> ShortestCursorPath(
        List<Vector2Int> moves, int cursorRow, int cursorColumn, Vector2Int target,
        bool horizontal
    )
    {
        List<Vector2Int> path = new List<Vector2Int>();
        // The path is empty when the target is not a legal move, or when the cursor already sits
        // on it.
        int targetIndex = moves.IndexOf(target);
        if (targetIndex < 0 || target == new Vector2Int(cursorRow, cursorColumn))
        {
            return path;
        }

        // forwardIndex and backwardIndex are the first stops that DirectionalMoveIndex returns for
        // each direction, and the path starts at one of them.
        int forwardIndex = DirectionalMoveIndex(
            moves, cursorRow, cursorColumn, horizontal, true);
        int backwardIndex = DirectionalMoveIndex(
            moves, cursorRow, cursorColumn, horizontal, false);

        // Step counts include that first stop and wrap around the list. With 5 moves, forwardIndex
        // 2 and targetIndex 0, forward takes (0-2+5)%5+1 = 4 steps (2,3,4,0). With backwardIndex
        // 1, backward takes (1-0+5)%5+1 = 2 steps (1,0), so backward wins.
        int forwardSteps = (targetIndex - forwardIndex + moves.Count) % moves.Count + 1;
        int backwardSteps = (backwardIndex - targetIndex + moves.Count) % moves.Count + 1;
        bool goForward = forwardSteps < backwardSteps
            || (forwardSteps == backwardSteps
                && (horizontal
                    ? target.y >= cursorColumn
                    : target.x >= cursorRow));

        int index = goForward ? forwardIndex : backwardIndex;
        int stepCount = goForward ? forwardSteps : backwardSteps;
        for (int step = 0; step < stepCount; step++)
        {
            path.Add(moves[index]);
            // Adding moves.Count before the modulo keeps the index non-negative when stepping back
            // from 0.
            index = (index + (goForward ? 1 : -1) + moves.Count) % moves.Count;
        }

        return path;
    }

    /// <summary>
    /// Animates a cursor along the path for either side, one cell per cpuMoveDelay. It plays the
    /// move sound on each step and keeps the matching cursor fields in step with the display. The
    /// legal moves are read again here, so the current axis and taken cells decide the route.
    /// </summary>
    private IEnumerator MoveAutomaticCursor(Vector2Int target, int id, bool player)
    {
        List<Vector2Int> moves = GetValidMoves();

        List<Vector2Int> path = ShortestCursorPath(
            moves,
            player ? playerCursorRow : cpuCursorRow,
            player ? playerCursorColumn : cpuCursorColumn,
            target,
            IsHorizontalTurn());

        foreach (Vector2Int step in path)
        {
            if (id != gameId || gameOver)
            {
                yield break;
            }

            if (player)
            {
                playerCursorRow = step.x;
                playerCursorColumn = step.y;
            }
            else
            {
                cpuCursorRow = step.x;
                cpuCursorColumn = step.y;
            }

            MoveCursor(step.x, step.y);
            PlayCursorMoveSound();
            yield return new WaitForGameSeconds(cpuMoveDelay);
        }
    }

    #region In-game opponent chatter

    /// <summary>
    /// Raised when the CPU reacts: an idea on a notable move of its own,
    /// or a laugh at a weak player move.
    /// </summary>
    public event Action<CpuReaction> OnCpuReaction;

    /// <summary>
    /// Searches one level shallower than moveJudgeDepth, but never below 0.
    /// </summary>
    private float JudgeMoveForCpu(Vector2Int move, bool byCpu)
    {
        return EvaluateMoveForCpu(
            move,
            byCpu,
            Mathf.Max(0, moveJudgeDepth - 1));
    }

    /// <summary>
    /// Compares the player's choice against every legal alternative, using the same evaluation.
    /// best is the lowest evaluation found. A laugh fires when the chosen move's evaluation is at
    /// least laughThreshold above it. For example, with best -4, choice 3 and threshold 5, the gap
    /// of 7 triggers it. The call sits in TakeCell before the cell is marked taken, so the chosen
    /// cell is still among the moves.
    /// </summary>
    private void JudgePlayerMove(int row, int column)
    {
        if (OnCpuReaction == null)
        {
            return;
        }

        List<Vector2Int> moves = GetValidMoves();
        if (moves.Count < 2)
        {
            return; // Forced moves are not a decision.
        }

        float playerChoice = JudgeMoveForCpu(new Vector2Int(row, column), false);
        float best = float.MaxValue;
        foreach (Vector2Int move in moves)
        {
            best = Mathf.Min(best, JudgeMoveForCpu(move, false));
        }

        if (playerChoice - best >= laughThreshold)
        {
            OnCpuReaction.Invoke(CpuReaction.Laugh);
        }
    }

    // "Idea" means the move is worth drawing attention to: a bonus cell, something that
    // puts the CPU ahead, a decent value, or a deliberate winning line.
    
    // Called when the CPU actually picks a cell.
    private bool IsCpuIdea(Vector2Int target)
    {
        // Estimated CPU gain of the chosen cell.
        float gain = EstimateCellGain(target.x, target.y);

        // Any bonus cell (i.e. not a plain number) counts as an idea, except a cell with no gain.
        int bonus = bonusTypes != null ? bonusTypes[target.x, target.y] : -1;
        if (bonus != -1 && gain > 0f)
        {
            return true;
        }

        // Anything that moves the CPU ahead, or a big value.
        if (cpuScore <= playerScore && cpuScore + gain > playerScore)
        {
            return true;
        }

        // Gain is compared directly to the threshold, so a cell worth ideaGainThreshold or more
        // counts even when the CPU is already ahead.
        if (gain >= ideaGainThreshold)
        {
            return true;
        }

        // A deliberate winning line: the move puts the CPU at least the
        // decisive bias ahead after the player's best reply is checked, once per game.
        if (!_cpuAnnouncedWinningLine
            && JudgeMoveForCpu(target, true) >= EndGameDecisiveBias)
        {
            // The flag is set only when this last check fires. A move that already qualified above
            // returns earlier and leaves the once-per-game announcement unused.
            _cpuAnnouncedWinningLine = true;
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Skips IsCpuIdea entirely when nobody listens, so its evaluation does not run, and the
    /// winning-line flag cannot be used up without an announcement.
    /// </summary>
    private void RaiseCpuIdeaIf(Vector2Int target)
    {
        if (OnCpuReaction != null && IsCpuIdea(target))
        {
            OnCpuReaction.Invoke(CpuReaction.Idea);
        }
    }

    #endregion

    /// <summary>
    /// BABY takes the lowest estimated gain, EASY a uniformly random move, NORMAL a one-ply
    /// evaluation and HARD a deeper one. Any other difficulty value takes the first move. Every
    /// branch expects a non-empty list.
    /// </summary>
    private Vector2Int ChooseCPUMove(List<Vector2Int> moves)
    {
        switch (difficulty)
        {
            case Difficulty.BABY:
                return ChooseWorst(moves);
            case Difficulty.EASY:
                return moves[Random.Range(0, moves.Count)];
            case Difficulty.NORMAL:
                return ChooseNormal(moves);
            case Difficulty.HARD:
                return ChooseHard(moves);
        }

        return moves[0];
    }

    /// <summary>
    /// Strict comparison keeps the earliest move among equal gains, which means the lowest row or
    /// column.
    /// </summary>
    private Vector2Int ChooseWorst(List<Vector2Int> moves)
    {
        Vector2Int worst = moves[0];
        float worstGain = EstimateCellGain(worst.x, worst.y);

        foreach (Vector2Int move in moves)
        {
            float gain = EstimateCellGain(move.x, move.y);

            if (gain < worstGain)
            {
                worst = move;
                worstGain = gain;
            }
        }

        return worst;
    }

    private Vector2Int ChooseNormal(List<Vector2Int> moves)
    {
        Vector2Int best = moves[0];
        // Starting at float.MinValue makes the first move always replace the default. The ±0.2
        // noise added below varies the choice among near-equal moves.
        float bestScore = float.MinValue;

        foreach (Vector2Int move in moves)
        {
            float score = EvaluateMoveForCpu(move, true, 1);
            score += Random.Range(-0.2f, 0.2f);

            if (score > bestScore)
            {
                bestScore = score;
                best = move;
            }
        }

        return best;
    }

    /// <summary>
    /// Teleport-exposing moves are dropped only when at least one other move remains. If every move
    /// exposes a teleport, the full list is searched.
    /// </summary>
    private Vector2Int ChooseHard(List<Vector2Int> moves)
    {
        // Avoid moves that expose a teleport to the player right away.
        if (HasRemainingTeleport())
        {
            List<Vector2Int> safeMoves = moves.FindAll(
                move => !ExposesImmediatePlayerTeleport(move));
            if (safeMoves.Count > 0)
            {
                moves = safeMoves;
            }
        }

        Vector2Int best = moves[0];
        float bestScore = float.MinValue;
        // A hardSearchDepth of 1 or less still searches, and each candidate is evaluated with
        // depth 0.
        int depth = Mathf.Max(1, hardSearchDepth);

        foreach (Vector2Int move in moves)
        {
            float score = EvaluateMoveForCpu(move, true, depth - 1);

            score += Random.Range(-0.2f, 0.2f);

            if (score > bestScore)
            {
                bestScore = score;
                best = move;
            }
        }

        return best;
    }

    // True for NORMAL and HARD.
    private bool UsesStrategicPrediction
    {
        get
        {
            return difficulty == Difficulty.NORMAL
                || difficulty == Difficulty.HARD;
        }
    }

    // Rough value of a cell for scoring purposes: the plain number for normal
    // cells; explosive bonuses are simulated on a copy of the board.
    private float EstimateCellGain(int row, int column)
    {
        int bonus = bonusTypes != null ? bonusTypes[row, column] : -1;

        // A teleport cell gives no points.
        if (bonus == LevelData.TeleportBonusTypeIndex)
        {
            return 0f;
        }

        // Diamond is worth the diamond bonus this game, not the displayed number.
        if (bonus == LevelData.DiamondBonusTypeIndex)
        {
            return diamondBonusScore;
        }

        // Explosive cells are valued by the gain the simulated blast returns, not by the cell's
        // own number.
        if (LevelData.IsExplosive(bonus))
        {
            // Simulate the blast on a copy.
            return ApplyAiMove(
                CreateAiBoard(),
                row,
                column,
                true
            ).gain;
        }

        if (bonus == LevelData.UltimateBonusTypeIndex)
        {
            return EstimateUltimateBonusGain();
        }

        // Matrix-effect cells give no direct points, matching the zero score TakeCell adds for
        // them.
        if (LevelData.IsMatrixEffectBonus(bonus))
        {
            return 0f;
        }

        // Plain cells count at face value, which can be negative.
        return values[row, column];
    }

    // An ultimate cell is worth the average of all free cells minus the best
    // value currently reachable, capped.
    private float EstimateUltimateBonusGain()
    {
        // Example: if 6 free cells sum to 30, the average is 5. If the best value on the current
        // line is 2, the gain is 3, capped at aiUltimateBonusMaxValue. When the best reachable
        // value is at or above the average, the gain is 0.
        List<Vector2Int> valid = GetValidMoves();
        float validMax = float.MinValue;
        foreach (Vector2Int move in valid)
        {
            validMax = Mathf.Max(validMax, values[move.x, move.y]);
        }

        // With no legal moves, validMax stays at its start value and is treated as 0.
        if (validMax == float.MinValue)
        {
            validMax = 0f;
        }

        // Average of all cells still free on the board.
        float freeSum = 0f;
        int freeCount = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                if (!taken[r, c])
                {
                    freeSum += values[r, c];
                    freeCount++;
                }
            }
        }

        float gain = (freeCount > 0 ? freeSum / freeCount : 0f) - validMax;
        if (gain <= 0f)
        {
            return 0f;
        }

        return Mathf.Min(
            gain,
            aiUltimateBonusMaxValue
        );
    }

    /// <summary>
    /// Returns false without an ultimate or while _searchWithoutUltimateHope is set, and true while
    /// a forced first use is pending. Otherwise it is true when more CPU turns pass than the
    /// cooldown has left. With 2 turns of cooldown, 3 turns give true.
    /// </summary>
    private bool UltimateMohlaZachranit(int cpuTurnsTaken)
    {
        if (!_cpuHasUltimate)
        {
            return false;
        }

        if (_searchWithoutUltimateHope)
        {
            return false;
        }

        if (_cpuUltimateForceFirstUse)
        {
            return true;
        }

        return cpuTurnsTaken > _cpuUltimateCooldownRemaining;
    }
    
    /// <summary>
    /// Does nothing for a stale game, or while the phase is Intro.
    /// </summary>
    private void BeginTurn(int id)
    {
        if (id != gameId || gameOver)
        {
            return;
        }

        if (_turnPhase == TurnPhase.Intro)
        {
            return;
        }
        
        OnTurnChanged?.Invoke(currentIsPlayer);

        if (replayMode)
        {
            if (ReplayDriver == null)
            {
                return;
            }

            // Returns without starting a routine when the replay has no next action, so the turn
            // stays open.
            if (!ReplayDriver.TryGetNextAction(out bool isUltimate, out int row, out int column))
            {
                // Do not wait for a move that will never arrive.
                return;
            }

            // Count down the ultimate cooldowns at the start of a turn, as in the live flow.
            if (currentIsPlayer)
            {
                if (_playerHasUltimate && _playerUltimateCooldownRemaining > 0)
                {
                    _playerUltimateCooldownRemaining--;
                    UpdateUltimateCooldownUI();
                }
            }
            else if (_cpuHasUltimate && !isUltimate
                && _cpuUltimateCooldownRemaining > 0)
            {
                _cpuUltimateCooldownRemaining--;
                UpdateUltimateCooldownUI();
            }

            _turnPhase = TurnPhase.Selecting;
            PlaySound(currentIsPlayer ? playerTurnSound : cpuTurnSound);
            PlayInGameChatter(currentIsPlayer ? speechYourTurn : speechMyTurn);
            // The CPU's idea reaction is raised here at turn start, before the replayed cursor
            // moves, just as the live CPU raises it before walking.
            if (!currentIsPlayer)
            {
                if (isUltimate)
                {
                    OnCpuReaction?.Invoke(CpuReaction.Idea);
                }
                else
                {
                    RaiseCpuIdeaIf(new Vector2Int(row, column));
                }
            }

            StartCoroutine(ReplayTurnRoutine(id, isUltimate, row, column));

            return;
        }

        if (currentIsPlayer)
        {
            // The player's cooldown counts down once at the start of each player turn, whatever
            // the player then does.
            if (_playerHasUltimate && _playerUltimateCooldownRemaining > 0)
            {
                _playerUltimateCooldownRemaining--;
                UpdateUltimateCooldownUI();
            }

            List<Vector2Int> validMoves = GetValidMoves();

            // A single legal move with no ready ultimate is played automatically. The player only
            // gets to select when there is a real choice.
            if (validMoves.Count == 1 && !PlayerUltimateReady)
            {
                _turnPhase = TurnPhase.Resolving;
                StartCoroutine(ForcedPlayerTurn(id, validMoves[0]));
                return;
            }

            _turnPhase = TurnPhase.Selecting;
            PlaySound(playerTurnSound);
            PlayInGameChatter(speechYourTurn);
            return;
        }

        _turnPhase = TurnPhase.Selecting;
        PlaySound(cpuTurnSound);
        PlayInGameChatter(speechMyTurn);
        StartCoroutine(CPUTurn(id));
    }

    /// <summary>
    /// Both sides wait cpuThinkTime, walk the automatic cursor to the recorded cell and then take
    /// it, so replays play at live pacing.
    /// </summary>
    private IEnumerator ReplayTurnRoutine(int id, bool isUltimate, int row, int column)
    {
        yield return new WaitForGameSeconds(cpuThinkTime);

        if (id != gameId || gameOver)
        {
            yield break;
        }

        // A replayed ultimate runs the full ultimate routine instead of taking one cell.
        if (isUltimate)
        {
            _turnPhase = TurnPhase.Resolving;
            yield return ForceUseUltimateRoutine();
            yield break;
        }

        Vector2Int target = new Vector2Int(row, column);

        if (currentIsPlayer)
        {
            yield return MoveForcedPlayerCursor(target, id);
        }
        else
        {
            yield return MoveCPUCursor(target, id);
        }

        if (id != gameId || gameOver)
        {
            yield break;
        }

        yield return new WaitForGameSeconds(cpuSelectDelay);

        if (id != gameId || gameOver)
        {
            yield break;
        }

        _turnPhase = TurnPhase.Resolving;
        yield return TakeCell(row, column, id);
    }

    /// <summary>
    /// Plays the player's only legal move with the same walk, delay and id checks as a CPU move.
    /// </summary>
    private IEnumerator ForcedPlayerTurn(int id, Vector2Int target)
    {
        yield return MoveForcedPlayerCursor(target, id);

        if (id != gameId || gameOver)
        {
            yield break;
        }

        yield return new WaitForGameSeconds(cpuSelectDelay);

        if (id != gameId || gameOver)
        {
            yield break;
        }

        yield return TakeCell(target.x, target.y, id);
    }

    private IEnumerator MoveForcedPlayerCursor(Vector2Int target, int id)
    {
        return MoveAutomaticCursor(target, id, true);
    }

    private IEnumerator TakeCell(int row, int column, int id)
    {
        if (id != gameId)
        {
            yield break;
        }

        // Taking an already taken cell does nothing, so a second selection of the same cell has no
        // effect.
        if (taken[row, column])
        {
            yield break;
        }

        // The final-move event fires before any scoring or animation for the cell.
        if (IsCertainlyFinalMove(row, column))
        {
            OnFinalMoveChosen?.Invoke();
        }

        if (currentIsPlayer)
        {
            JudgePlayerMove(row, column);
        }

        PlaySound(cursorSelectSound);

        if (values[row, column] > 0)
        {
            PlaySound(positivePickupSound);
        }
        else if (values[row, column] < 0)
        {
            PlaySound(negativePickupSound);
        }
        else
        {
            PlaySound(neutralPickupSound);
        }

        // Plain cells pick chatter by the sign of their value. On a bonus cell only the CPU
        // speaks, using speechTake.
        bool hasBonus = bonusTypes != null && bonusTypes[row, column] != -1;
        if (!hasBonus)
        {
            if (values[row, column] > 0)
            {
                PlayInGameChatter(speechPositive);
            }
            else if (values[row, column] < 0)
            {
                PlayInGameChatter(speechNegative);
            }
            else
            {
                PlayInGameChatter(speechNeutral);
            }
        }
        else if (!currentIsPlayer)
        {
            PlayInGameChatter(speechTake);
        }

        if (cells[row, column] != null)
        {
            NumberMatrixCell cell = cells[row, column];
            bool scoreForPlayer = currentIsPlayer;

            // A diamond flies to the score as diamondBonusScore, not as its displayed number.
            bool hasDiamondBonus = bonusTypes != null
                && bonusTypes[row, column] == LevelData.DiamondBonusTypeIndex;
            int pickedNumber = hasDiamondBonus ? diamondBonusScore : values[row, column];

            DisableAllHighlightsImmediately();

            // Explosive, ultimate, teleport and matrix-effect cells fade out without the flight to the score.
            bool bonusCell = bonusTypes != null
                && (LevelData.IsExplosive(bonusTypes[row, column])
                    || bonusTypes[row, column] == LevelData.UltimateBonusTypeIndex
                    || bonusTypes[row, column] == LevelData.TeleportBonusTypeIndex
                    || LevelData.IsMatrixEffectBonus(bonusTypes[row, column]));
            // Bonus cells lose their icon and play a pickup animation at 40% length. That
            // animation is started but not awaited, and there is no number flight.
            if (bonusCell)
            {
                cell.SetBonusIcon(null);
                StartCoroutine(cell.PlayPickupAnimation(pickupAnimationTime * 0.4f));
                if (bonusTypes[row, column] == LevelData.TeleportBonusTypeIndex)
                {
                    PlayTeleportCollapseEffect(row, column, scoreForPlayer);
                }
            }
            else
            {
                Coroutine animation = StartCoroutine(
                    cell.PlayPickupAnimation(pickupAnimationTime));
                Coroutine flyRoutine = StartCoroutine(
                    AnimateNumberFlyToScore(
                        cell,
                        scoreForPlayer,
                        pickedNumber,
                        pickupAnimationTime));

                // Both coroutines start together, so waiting on one and then the other takes about
                // as long as the longer of the two.
                yield return animation;
                yield return flyRoutine;
            }
        }

        // If the game changed during the animations, the phase is parked at Intro and the cell is
        // left unmarked.
        if (id != gameId)
        {
            _turnPhase = TurnPhase.Intro;
            yield break;
        }

        // Bonus flags are read once here. The rest of the method uses these values rather than
        // reading bonusTypes again. wasBombBonus covers every explosive type, TNT included.
        bool wasUltimateBonus = bonusTypes != null
            && bonusTypes[row, column] == LevelData.UltimateBonusTypeIndex;
        bool wasTntBonus = bonusTypes != null
            && bonusTypes[row, column] == LevelData.TntBonusTypeIndex;
        bool wasBombBonus = bonusTypes != null
            && LevelData.IsExplosive(bonusTypes[row, column]);
        bool wasDiamondBonus = bonusTypes != null
            && bonusTypes[row, column] == LevelData.DiamondBonusTypeIndex;
        bool wasTeleportBonus = bonusTypes != null
            && bonusTypes[row, column] == LevelData.TeleportBonusTypeIndex;
        int matrixEffectBonus = bonusTypes != null
            && LevelData.IsMatrixEffectBonus(bonusTypes[row, column])
            ? bonusTypes[row, column]
            : -1;
        // Both flags are cleared before the effects below run, since those effects may set them.
        // They are read further down to end the game or keep the same side moving.
        _finishBonusPending = false;
        _swapBonusKeepsTurn = false;
        taken[row, column] = true;

        if (bonusTypes != null)
        {
            DiscoverBonusAt(row, column);
        }

        // A diamond scores diamondBonusScore, and explosive, ultimate, teleport and matrix-effect
        // cells score 0 here. Plain cells add their value, so a -3 cell taken by the player lowers
        // playerScore by 3.
        int scoreToAdd = wasDiamondBonus
            ? diamondBonusScore
            : (wasBombBonus || wasUltimateBonus || wasTeleportBonus
                || matrixEffectBonus >= 0
                ? 0
                : values[row, column]);

        if (currentIsPlayer)
        {
            playerScore += scoreToAdd;
        }
        else
        {
            cpuScore += scoreToAdd;
        }

        OnCellTaken?.Invoke(row, column);

        if (wasUltimateBonus)
        {
            // The ultimate bonus effect plays to completion before the rest of the turn resolves.
            yield return PlayUltimateEffect(
                _cpuUltimateId,
                boardUltimateBonusSound,
                false);
        }

        if (matrixEffectBonus >= 0)
        {
            yield return PlayMatrixBonusEffect(matrixEffectBonus, row, column);
        }

        // A player walking onto a teleport leaves for its target level (live games)
        // or advances the replay (replay games).
        bool teleportExcursionPending = wasTeleportBonus && currentIsPlayer && !replayMode;
        // The target level is looked up only when the player will actually leave for it, and stays
        // null otherwise.
        string teleportBonusLevelGuid = teleportExcursionPending
            ? BonusLevelTargetAt(row, column)
            : null;
        bool teleportReplayAdvancePending = wasTeleportBonus && currentIsPlayer && replayMode && ReplayDriver != null;

        if (wasDiamondBonus && audio != null && diamondPickupSound != null)
        {
            audio.PlaySfxNoDedup(diamondPickupSound);
        }

        BombBlastStats bombStats = null;

        if (wasBombBonus)
        {
            // bombStats collects what the blast destroyed and gained, so the history record below
            // can store it. Non-bomb moves record 0 for both.
            bombStats = new BombBlastStats();
            yield return PlayBombExplosionEffect(row, column, bombStats, wasTntBonus);
        }

        DebugUtils.Log(
            $"[NUMBER MATRIX] {(currentIsPlayer ? "PLAYER" : "CPU")} " +
            $"took cell ({row},{column}) = {values[row, column]}. " +
            $"Score now PLAYER {playerScore} - CPU {cpuScore}.");

        _moveHistory.Add(new MoveRecord
        {
            wasPlayer = currentIsPlayer,
            row = row,
            column = column,
            cellValue = values[row, column],
            scoreToAdd = scoreToAdd,
            wasBomb = wasBombBonus,
            wasTnt = wasTntBonus,
            wasDiamond = wasDiamondBonus,
            wasUltimate = wasUltimateBonus,
            wasTeleport = wasTeleportBonus,
            matrixEffectBonus = matrixEffectBonus,
            bombDestroyed = bombStats != null ? bombStats.CellsDestroyed : 0,
            bombGained = bombStats != null ? bombStats.ScoreGained : 0
        });

        OnMoveHistoryChanged?.Invoke();

        OnTurnCompleted?.Invoke(row, column, currentIsPlayer);

        // The taken cell becomes the pivot for the next turn: the next side is limited to this row
        // or column, depending on its axis. Both cursors start from it.
        currentRow = row;
        currentColumn = column;
        playerCursorRow = row;
        playerCursorColumn = column;
        cpuCursorRow = row;
        cpuCursorColumn = column;

        // When a bonus ends the game, show the end screen.
        if (_finishBonusPending || BonusExcursionEndsNow())
        {
            _turnPhase = TurnPhase.Intro;
            EndGame();
            yield break;
        }

        // Without the swap bonus flag, play passes to the other side. With it, the same side moves
        // again.
        if (!_swapBonusKeepsTurn)
        {
            currentIsPlayer = !currentIsPlayer;
        }
        UpdateUI();

        if (teleportExcursionPending)
        {
            OnTeleportTakenByPlayer?.Invoke(teleportBonusLevelGuid);

            // If the teleport event leaves a bonus excursion active, this turn loop stops here,
            // with no end check and no next turn.
            if (bonusExcursionActive)
            {
                yield break;
            }
        }
        else if (teleportReplayAdvancePending)
        {
            // A replayed teleport always ends this loop. It hands over to the subscriber if there
            // is one, and otherwise advances the replay segment itself.
            if (OnReplayTeleportTaken != null)
            {
                OnReplayTeleportTaken.Invoke();
            }
            else
            {
                AdvanceReplaySegment();
            }
            yield break;
        }

        // This runs after the side has changed, so it checks the line of the side about to move.
        // If that line is full, the game ends.
        if (!HasValidMove())
        {
            _turnPhase = TurnPhase.Intro;
            EndGame();
            yield break;
        }

        MoveCursorToCurrentPlayerPosition();

        // The next turn starts with the same id, so the whole game runs as a chain of TakeCell and
        // BeginTurn calls.
        BeginTurn(id);
    }

    /// <summary>
    /// Does nothing when no CPU text element is assigned.
    /// </summary>
    public void RefreshCpuNameDisplay()
    {
        if (cpuText == null)
        {
            return;
        }

        cpuText.text = BuildCpuDisplayText();
    }

    /// <summary>
    /// Builds the CPU name from newline-separated lines: the display name, then a level line and,
    /// optionally, the difficulty. Live story games show the 1-based current level; with index 2 of
    /// 10, the line gets "3" and "10". Replays show the level only when the replay player reports a
    /// positive story level number.
    /// </summary>
    private string BuildCpuDisplayText()
    {
        string displayText = cpuDisplayName;
        StoryModeManager story = Singleton<StoryModeManager>.Instance;

        if (story != null && story.IsActive && story.CurrentMode == default
            && story.levels != null && story.levels.Count > 0)
        {
            string levelLabel = Singleton<LocalizationManager>.Instance.Get(
                "game.opponent_level_label",
                new[]
                {
                    ("level", (story.CurrentLevelIndex + 1).ToString()),
                    ("total", story.levels.Count.ToString())
                });
            displayText = displayText + "\n" + levelLabel;
        }
        else if (replayMode && story != null && story.levels != null && story.levels.Count > 0)
        {
            ReplayPlayer replayPlayer = ReplayDriver as ReplayPlayer;
            if (replayPlayer != null)
            {
                int levelNumber = replayPlayer.StoryLevelNumber;
                if (levelNumber > 0)
                {
                    LocalizationManager localization = Singleton<LocalizationManager>.Instance;
                    displayText = displayText + "\n" + localization.Get(
                        "game.opponent_level_label",
                        new[]
                        {
                            ("level", levelNumber.ToString()),
                            ("total", story.levels.Count.ToString())
                        });
                }
            }
        }

        if (showDifficultyInCpuName)
        {
            displayText = displayText + "\n" + GetDifficultyLabel(difficulty);
        }

        return displayText;
    }
}
