/*
 * Lets the CPU opponent score candidate moves by playing them out on a detached AiBoard, and runs
 * the ultimate-ability effects, including the kitty-paw effect that claims free cells.
 * EvaluateMoveForCpu snapshots the live values, taken and bonusTypes arrays through CreateAiBoard.
 * SearchAiMove and SearchAiPosition then recurse as a minimax: each ply copies the board, resolves
 * the move's bonus with ApplyAiMove and ApplyAiMatrixEffect, and ends in AiTerminalScore, which
 * adds the real scores to the simulated lead. The paw bonus is modelled with a seeded generator so
 * each averaged sample is repeatable, while the live PlayKittyPawsEffect draws its cells through
 * NextShuffleRandom and clears them from values, taken, bonusTypes and the cells. Long coroutines
 * compare a captured gameId so they stop when a new game starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelvaRex.Replay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NumberMatrixGame : MonoBehaviour
{
    // SABE identifikator ultimaty - klicuje se na TOHLE, ne na displayName ani na
    // Sprite reference, aby to preziilo prejmenovani a presunuti asetu (viz
    // CpuOpponent.ultimateId).
    public const string KittyUltimateId = "kitty_paws";

    [Header("Matrix bonuses")]
    public Sprite swapBonusIcon;
    public Sprite lightningBonusIcon;
    public Sprite finishBonusIcon;
    public Sprite convertBonusIcon;   // SIGN (CONVERT): konvertor znamenek
    /// <summary>
    /// Board icon for the paw bonus; the search models its effect in ApplyAiMatrixEffect by
    /// claiming 4 to 6 free cells.
    /// </summary>
    public Sprite pawBonusIcon;   // Kocici bonus
    private bool _finishBonusPending;
    private bool _swapBonusKeepsTurn;

    public bool outroDialogueShowing;
    private VfxCoroutineHost _vfxHost;
    private int _runningVfx;
    private RectTransform _flyLayer;

    /// <summary>
    /// Injected board and start state; the nullable start fields keep null distinct from a real row
    /// 0, column 0 or false.
    /// </summary>
    private int[,] _injectedBoardValues;
    private int? _injectedStartRow;
    private int? _injectedStartColumn;
    private bool _injectedStartAllowTaken;
    private bool? _injectedStartIsPlayer;
    private bool? _injectedStartPlayerHorizontal;
    private int _injectedStartPlayerScore;
    private int _injectedStartCpuScore;
    private int[,] _injectedBoardBonusTypes;
    private bool[,] _injectedBoardPreTaken;
    private int[,] _injectedExplicitValues;
    private bool[,] _injectedExplicitPreTaken;
    private int[,] _injectedBonusTypes;
    /// <summary>
    /// Bonus type per cell, -1 for none; may be null, and every reader in this part treats null as
    /// no bonus anywhere.
    /// </summary>
    private int[,] bonusTypes;
    /// <summary>
    /// May be null; the paw effect clears a claimed cell's flag, so that cell no longer counts as
    /// originally empty.
    /// </summary>
    private bool[,] originallyEmpty;
    private int _bonusScoreDisplayOffset;
    private int _injectedBonusScoreDisplayOffset;
    private System.Random _shuffleRng;
    private int _shuffleSeed;
    private bool _shuffleSeedInjected;

    public bool replayMode;
    public IReplayDriver ReplayDriver;
    private TurnPhase _turnPhase;
    private bool _wasPlayerSelectableLastFrame;

    [Header("Ultimate schopnost (CPU)")]
    [Tooltip("GameObject cele hvezdicky v CPU HUD - kdyz je pripravena (cooldown=0), zacne blikat.")]
    public GameObject cpuUltimateStar;
    /// <summary>
    /// Icon the kitty effect stamps when no explicit sprite is passed to PlayUltimateEffect.
    /// </summary>
    private Sprite _ultimateBonusBoardIcon;

    [Tooltip("Uzivatelsky SharedHoverTooltip prefab - napoveda pro bonusove ikonky primo na desce (i mimo aktualni highlight).")]
    public GameObject sharedHoverTooltipPrefab;

    [Header("Bomb bonus")]
    [Tooltip("Ikonka bomby na desce.")]
    public Sprite bombBonusIcon;

    private int _activeBoardShakes;
    private Vector2 _boardShakeRestPos;

    [Header("Diamond bonus")]
    [Tooltip("Ikonka diamantu na desce.")]
    public Sprite diamondBonusIcon;

    [Tooltip("Text s poctem zbyvajicich CPU tahu do pripraveni ultimate - schova se, kdyz dosahne 0.")]
    public TMP_Text cpuUltimateCooldownText;
    [Tooltip("Cely kontejner cooldown UI (pozadi + text dohromady) - schova/ukaze se VZDY jako jeden celek, at zadna cast nezustava viset samostatne.")]
    public GameObject cpuUltimateCooldownGroup;

    [Tooltip("'ULTIMATE!' obrazek, ktery nalati stejne jako WIN/LOSE/DRAW hlasky.")]
    public Image messageUltimateImage;
    private Vector2 _ultimateMessageRestPos;
    private int _cpuUltimateCooldownRemaining;
    /// <summary>
    /// Sound used for CPU ultimates. The kitty effect swaps boardUltimateBonusSound for it, and a
    /// player ultimate without a granting opponent falls back to it.
    /// </summary>
    private AudioClip _cpuUltimateShuffleSound;
    private Coroutine _ultimateStarBlinkRoutine;

    [Tooltip("Hvezdicka hracovy ultimaty v HUD - schova se cela, kdyz hrac tuhle schopnost jeste nema odemcenou.")]
    public GameObject playerUltimateStar;
    [Tooltip("Text s poctem zbyvajicich hracovych tahu do pripraveni ultimate.")]
    public TMP_Text playerUltimateCooldownText;
    [Tooltip("Cely kontejner cooldown UI hrace (pozadi + text dohromady).")]
    public GameObject playerUltimateCooldownGroup;
    private int _playerUltimateCooldownRemaining;
    private bool _playerHasUltimate;
    private bool _replayPlayerHasUltimate;

    private bool _cpuUltimateForceFirstUse;

    // Board UI
    [Header("UI")]
    public RectTransform board;
    public NumberMatrixCell cellPrefab;

    public NumberMatrixCursor cursor;
    public NumberSpriteSet numberSprites;        // obrazkove cifry

    [Header("CURSOR IDENTITY COLOR")]
    public FlashColor cursorFlash;

    public TMP_Text playerScoreText;
    public FlashColor playerScoreFlash;
    public FlashColor cpuScoreFlash;
    public TMP_Text cpuScoreText;
    public TMP_Text cpuText;
    public FlashColor playerFlash;
    public FlashColor cpuFlash;
    public TMP_Text turnText;
    public TMP_Text gameOverText;

    [Header("GAME OVER SEQUENCE")]
    public Image messageWinImage;
    public Image messageLoseImage;
    public Image messageDrawImage;
    public RectTransform gameOverRevealLine;
    public TMP_Text pressAnyKeyText;
    [Tooltip("Radek 'kdo vyhral : kdo prohral' (napr. '60 : 10') - VS skore, oddelene od gameOverText (ktery ted obsahuje jen 'PLAYER WINS!').")]
    public GameObject gameOverVsLine;
    public TMP_Text gameOverVsPlayerText;
    public TMP_Text gameOverVsCpuText;

    [Tooltip("Cely GameObject radku 'Score' (rodic Label+Value) - pouziva se pro SetActive.")]
    public GameObject gameOverScoreLine;
    public TMP_Text gameOverScoreLabelText;
    public TMP_Text gameOverScoreValueText;

    [Tooltip("Cely GameObject radku 'Bonus' - zjevi se jen kdyz bonus (viz GetBonus/difficulty) je aspon 2, jinak zustava skryty.")]
    public GameObject gameOverBonusLine;
    public TMP_Text gameOverBonusLabelText;
    public TMP_Text gameOverBonusValueText;

    [Tooltip("Cely GameObject radku 'Total' - soucet predchozich her v teto relaci + tato hra.")]
    public GameObject gameOverTotalLine;
    public TMP_Text gameOverTotalLabelText;
    public TMP_Text gameOverTotalValueText;

    [Tooltip("Ikonka/razitko, ktere se ukaze VYHRADNE kdyz je novy Total soucasne novy lokalni hi-score - naleti jako 'razitko' (zvetsene+pootocene -> prasknuti na normal).")]
    public GameObject hiScoreImage;
    private Coroutine _hiScoreWiggleRoutine;

    [Tooltip("Bila oddelovaci cara nad Total radkem (jako 'soucet' pod scitancemi) - zjevi se spolu s Total.")]
    public GameObject gameOverTotalSeparatorLine;

    public Button newGameButton;
    private Coroutine _gameOverSequenceRoutine;

    [Header("AUDIO SYSTEM")]
    public NumberMatrixAudioSystem audio;
    [NonSerialized] public AudioClip speechMyTurn;
    [NonSerialized] public AudioClip speechYourTurn;
    [NonSerialized] public AudioClip speechPositive;
    [NonSerialized] public AudioClip speechNegative;
    [NonSerialized] public AudioClip speechNeutral;
    [NonSerialized] public AudioClip speechPlayerWon;
    [NonSerialized] public AudioClip speechPlayerLost;
    [NonSerialized] public AudioClip speechDraw;
    [NonSerialized] public AudioClip speechLetsPlay;
    [NonSerialized] public AudioClip speechBonus;
    [NonSerialized] public AudioClip speechTake;
    [NonSerialized] public AudioClip speechUltimate;

    /// <summary>
    /// Live cell numbers, indexed [row, column]. CreateAiBoard copies them into the AI's numbers,
    /// and a paw-claimed cell is reset to 0.
    /// </summary>
    private int[,] values;
    /// <summary>
    /// The AI search works on a clone of this array, so simulated moves never write to it; the live
    /// paw effect marks claimed cells here.
    /// </summary>
    private bool[,] taken;
    /// <summary>
    /// May be null; the paw effect then still claims cells but skips the stamps and falling clones.
    /// </summary>
    private NumberMatrixCell[,] cells;

    private int currentRow;
    private int currentColumn;

    private int playerCursorRow;
    private int playerCursorColumn;
    private int cpuCursorRow;
    private int cpuCursorColumn;

    private int playerScore;
    private int cpuScore;

    /// <summary>
    /// When true, the player picks along the current row and the CPU along the column. A simulated
    /// swap bonus flips only the AiBoard copy of this flag.
    /// </summary>
    private bool playerHorizontal;
    private bool currentIsPlayer;
    private bool gameOver;
    /// <summary>
    /// Captured by long coroutines such as PlayKittyPawsEffect, which stop as soon as the value
    /// differs from their copy.
    /// </summary>
    private int gameId;
    private bool _keyRepeatWasMoveNext;
    private Coroutine _playerUltimateStarBlinkRoutine;

    private bool _searchWithoutUltimateHope;

    private Sprite _defaultCpuUltimateIcon;
    private bool _defaultCpuUltimateIconCaptured;

    private bool _cpuAnnouncedWinningLine;

    // Velka bodova hodnota vitezstvi/porazky - bodova skore bunek se nemuzou rovnat
    // skutecne vitezstvi/porazce.
    private const float EndGameDecisiveBias = 1000f;

    // Portal (HARD): penalizace, kdyz ho sebere hrac, a hodnota, kdyz ho sebere CPU.
    private const float PlayerPortalRisk = 100000f;     // super velke: nemelo by se ZASAHAT portal hracovi
    /// <summary>
    /// Both portal terms are added only on HARD, in SearchAiMove, at whichever ply of the tree
    /// takes a teleport. The player's side is ten times larger, so one player portal in a line
    /// outweighs ten CPU portals.
    /// </summary>
    private const float CpuPortalDenialValue = 10000f;  // odepreni portal bonusu hraci = velmi cenne

    private bool _suppressHudScoreResetOnce;

    [Tooltip("Kulaty sprite pouzity pro vsechny castice vybuchu (blesk, castice, prstenec, kour).")]
    public Sprite bombParticleCircleSprite;

    [Header("TNT")]
    [SerializeField] public Sprite tntBonusIcon;

    [Tooltip("Ikonka TELEPORT bonusu na desce (icons_8). Kdyz ho sebere CPU, jen se zavre; kdyz hrac, propadne se do bonus levelu.")]
    [SerializeField] public Sprite teleportBonusIcon;

    [NonSerialized] public bool bonusLevelMode;
    [NonSerialized] public bool bonusExcursionActive;
    private string[,] _bonusLevelTargets;
    private Sprite _radialGradientSprite;
    private Coroutine _messageWiggleRoutine;
    private RectTransform _messageWiggleTarget;
    private Vector2 _messageWiggleRestPos;
    private Vector3 _messageWiggleRestScale;
    private Quaternion _messageWiggleRestRotation;

    private Color _gameOverVsPlayerBaseColor;
    private Color _gameOverVsCpuBaseColor;
    private bool _gameOverVsBaseColorsCached;
    private bool _gameOverScoreRevealSkipRequested;

    /// <summary>
    /// Builds a detached snapshot for the search: taken is cloned, bonuses fall back to -1 without
    /// bonusTypes, and numbers copy the real values. negativeChance starts as a certainty flag, 1
    /// for a negative number and 0 otherwise, which the lightning model later turns into fractions.
    /// </summary>
    AiBoard CreateAiBoard()
    {
        AiBoard board = new AiBoard
        {
            taken = (bool[,])taken.Clone(),
            bonuses = new int[rows, columns],
            numbers = new float[rows, columns],
            negativeChance = new float[rows, columns],
            playerHorizontal = playerHorizontal
        };
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                board.bonuses[r, c] = bonusTypes != null ? bonusTypes[r, c] : -1;
                board.numbers[r, c] = values[r, c];
                board.negativeChance[r, c] = values[r, c] < 0 ? 1f : 0f;
            }
        return board;
    }

    /// <summary>
    /// Plays one move on the given board in place and reports what it earned: gain in points,
    /// portal +1 or -1 for who took a teleport, and keepTurn and finish from matrix effects.
    /// Callers must pass a copy, because the board is mutated.
    /// </summary>
    AiMoveResult ApplyAiMove(AiBoard board, int row, int column, bool byCpu)
    {
        AiMoveResult result = new AiMoveResult();
        int bonus = board.bonuses[row, column];
        board.taken[row, column] = true;

        // A bomb or TNT scores nothing for its own cell. It takes every free cell within reach in
        // the four straight directions and chains breadth-first through any other explosives it
        // hits.
        if (LevelData.IsExplosive(bonus))
        {
            Queue<Vector2Int> pending = new Queue<Vector2Int>();
            // exploded stops one explosive from being queued twice when two blasts reach it.
            HashSet<Vector2Int> exploded = new HashSet<Vector2Int>();
            // Matrix effects hit by a blast are collected here and run after the whole chain, so
            // they see the final taken state.
            List<Vector2Int> postMatrix = new List<Vector2Int>();
            Vector2Int origin = new Vector2Int(row, column);
            pending.Enqueue(origin); exploded.Add(origin);
            while (pending.Count > 0)
            {
                Vector2Int current = pending.Dequeue();
                int bombBonus = board.bonuses[current.x, current.y];
                board.taken[current.x, current.y] = true;
                board.bonuses[current.x, current.y] = -1;
                // Reach depends on whether this link of the chain is TNT; BlastReach decides the
                // distance.
                int reach = BlastReach(bombBonus == LevelData.TntBonusTypeIndex);
                for (int dir = 0; dir < 4; dir++)
                    for (int dist = 1; dist <= reach; dist++)
                    {
                        // dir 0 goes up, 1 down, 2 left, 3 right. For example, reach 2 from (2,2)
                        // on a 5x5 board visits (1,2),(0,2),(3,2),(4,2),(2,1),(2,0),(2,3),(2,4).
                        int r = current.x + (dir == 0 ? -dist : dir == 1 ? dist : 0), c = current.y + (dir == 2 ? -dist : dir == 3 ? dist : 0);
                        // Leaving the board ends that direction, but a taken cell is only skipped,
                        // so a blast carries past used cells to free ones beyond.
                        if (r < 0 || r >= rows || c < 0 || c >= columns) break;
                        if (board.taken[r, c]) continue;
                        int bonusOnCell = board.bonuses[r, c];
                        board.taken[r, c] = true;
                        if (LevelData.IsExplosive(bonusOnCell))
                        {
                            Vector2Int next = new Vector2Int(r, c);
                            if (exploded.Add(next)) pending.Enqueue(next);
                        }
                        else
                        {
                            // Matrix effects keep their bonus id because ApplyAiMatrixEffect reads
                            // it after the chain. Diamonds pay diamondBonusScore, ultimates pay
                            // nothing, and any other cell pays its number.
                            if (LevelData.IsMatrixEffectBonus(bonusOnCell)) postMatrix.Add(new Vector2Int(r, c));
                            else if (bonusOnCell == LevelData.DiamondBonusTypeIndex) result.gain += diamondBonusScore;
                            else if (bonusOnCell != LevelData.UltimateBonusTypeIndex) result.gain += board.numbers[r, c];
                            if (!LevelData.IsMatrixEffectBonus(bonusOnCell)) board.bonuses[r, c] = -1;
                        }
                    }
            }
            // Row-major order (row * columns + column) makes the effect sequence independent of
            // blast order; for example, on 5 columns (0,4)=4 runs before (1,0)=5.
            postMatrix.Sort((a, b) => (a.x * columns + a.y).CompareTo(b.x * columns + b.y));
            foreach (Vector2Int tile in postMatrix)
            {
                ApplyAiMatrixEffect(board, board.bonuses[tile.x, tile.y], ref result);
                board.bonuses[tile.x, tile.y] = -1;
            }
        }
        else if (LevelData.IsMatrixEffectBonus(bonus))
            ApplyAiMatrixEffect(board, bonus, ref result);
        else if (bonus == LevelData.TeleportBonusTypeIndex)
            result.portal = byCpu ? 1 : -1;
        else if (bonus == LevelData.DiamondBonusTypeIndex)
            result.gain = diamondBonusScore;
        else if (bonus != LevelData.UltimateBonusTypeIndex)
            result.gain = board.numbers[row, column];
        // Cleared in every branch, so a later ply never triggers this bonus again.
        board.bonuses[row, column] = -1;
        return result;
    }

    /// <summary>
    /// Models one matrix effect on the search board. Swap and finish only set flags, while convert,
    /// paw and lightning rewrite numbers and negativeChance of free cells.
    /// </summary>
    void ApplyAiMatrixEffect(AiBoard board, int bonus, ref AiMoveResult result)
    {
        // Swap flips both axes for the rest of the line and lets the same side move again, which
        // SearchAiMove honours through keepTurn.
        if (bonus == LevelData.SwapBonusTypeIndex) { board.playerHorizontal = !board.playerHorizontal; result.keepTurn = true; return; }
        if (bonus == LevelData.FinishBonusTypeIndex) { result.finish = true; return; }
        if (bonus == LevelData.ConvertBonusTypeIndex)
        {
            // Convert touches only free cells without a bonus, negating their numbers and flipping
            // their negative chance. A 0 keeps its chance, since its sign cannot change.
            for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++)
                if (!board.taken[r, c] && board.bonuses[r, c] < 0)
                {
                    board.numbers[r, c] = -board.numbers[r, c];
                    if (board.numbers[r, c] != 0f) board.negativeChance[r, c] = 1f - board.negativeChance[r, c];
                }
            return;
        }
        if (bonus == LevelData.PawBonusTypeIndex)
        {
            List<Vector2Int> empty = new List<Vector2Int>();
            // unchecked lets the seed wrap on overflow instead of throwing.
            unchecked
            {
                // The seed mixes the sample index, the board's paw use counter and the taken
                // layout, so the same sample, count and layout always claim the same cells.
                int seed = 173 + board.pawSample * 7919 + board.pawUses++ * 104729;
                for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++)
                {
                    seed = seed * 31 + (board.taken[r, c] ? 1 : 0);
                    if (!board.taken[r, c]) empty.Add(new Vector2Int(r, c));
                }
                System.Random rng = new System.Random(seed);
                // Samples 0, 1 and 2 claim 4, 5 or 6 cells, capped by the free cell count. Unlike
                // convert, bonus cells can be claimed too.
                int claimed = Mathf.Min(empty.Count, 4 + board.pawSample % 3);
                for (int i = 0; i < claimed; i++)
                {
                    // Partial Fisher-Yates: only the first claimed slots are shuffled, each
                    // picking uniformly from the rest. Claimed cells score 0 and count as certain.
                    int j = i + rng.Next(empty.Count - i);
                    Vector2Int t = empty[j]; empty[j] = empty[i]; empty[i] = t;
                    board.taken[t.x, t.y] = true; board.bonuses[t.x, t.y] = -1; board.numbers[t.x, t.y] = board.negativeChance[t.x, t.y] = 0f;
                }
            }
            return;
        }
        if (bonus != LevelData.LightningBonusTypeIndex) return;
        // Sums negativeChance over free plain cells. The resolved share is the average of that
        // total capped at 3, 4 and 5, divided by the total.
        float totalUncertainty = 0f;
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++)
            if (!board.taken[r, c] && board.bonuses[r, c] < 0) totalUncertainty += board.negativeChance[r, c];
        if (totalUncertainty <= 0f) return;
        // For example, a total of 2 gives (2+2+2)/3/2 = 1, fully resolved, while a total of 8
        // gives (3+4+5)/3/8 = 0.5.
        float resolved = (Mathf.Min(totalUncertainty, 3f) + Mathf.Min(totalUncertainty, 4f) +
            Mathf.Min(totalUncertainty, 5f)) / 3f / totalUncertainty;
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++)
            if (!board.taken[r, c] && board.bonuses[r, c] < 0 && board.negativeChance[r, c] > 0f)
            {
                float negative = board.negativeChance[r, c], magnitude = Mathf.Abs(values[r, c]);
                // Moves the number toward its positive magnitude, taken from the live values. A
                // certain -5 with resolved 0.5 becomes 0 and keeps chance 0.5; with resolved 1 it
                // becomes +5 and chance 0.
                board.numbers[r, c] += 2f * magnitude * negative * resolved;
                board.negativeChance[r, c] *= 1f - resolved;
            }
    }

    /// <summary>
    /// Scores one candidate for the CPU. When a free paw bonus exists anywhere, the search runs
    /// three times with pawSample 0 to 2 and averages the results; otherwise it runs once.
    /// baseBoard can be reused because SearchAiMove works on a copy.
    /// </summary>
    float EvaluateMoveForCpu(Vector2Int move, bool byCpu, int replyDepth)
    {
        AiBoard baseBoard = CreateAiBoard();
        bool claimsGeneratorPossible = false;
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++)
        claimsGeneratorPossible |= !baseBoard.taken[r, c] && baseBoard.bonuses[r, c] == LevelData.PawBonusTypeIndex;
        int samples = claimsGeneratorPossible ? 3 : 1; float total = 0f;
        for (int sample = 0; sample < samples; sample++) { baseBoard.pawSample = sample; total += SearchAiMove(baseBoard, move.x, move.y, byCpu, replyDepth, 0f, 0f, 0); }
        return total / samples;
    }

    /// <summary>
    /// One ply: copy, apply, then fold the gain into cpuLead (plus for the CPU, minus for the
    /// player) and into playerGain. It also counts CPU moves for the ultimate-hope test.
    /// </summary>
    float SearchAiMove(AiBoard board, int row, int column, bool byCpu, int depthLeft, float cpuLead, float playerGain, int cpuTurnsTaken)
    {
        AiBoard next = board.Copy();
        AiMoveResult moveResult = ApplyAiMove(next, row, column, byCpu);
        cpuLead += byCpu ? moveResult.gain : -moveResult.gain;
        if (!byCpu) playerGain += moveResult.gain; else cpuTurnsTaken++;
        // A finish effect ends the line at once without ultimate hope. Otherwise the other side
        // moves next, unless a swap kept the turn.
        float score = moveResult.finish ? AiTerminalScore(cpuLead, playerGain, depthLeft, cpuTurnsTaken, false) :
            SearchAiPosition(next, row, column, moveResult.keepTurn ? byCpu : !byCpu, depthLeft, cpuLead, playerGain, cpuTurnsTaken);
        // The portal term is added after the subtree value, so it also applies to a line that
        // ended by finish.
        if (difficulty == Difficulty.HARD) score += moveResult.portal > 0 ? CpuPortalDenialValue : moveResult.portal < 0 ? -PlayerPortalRisk : 0f;
        return score;
    }

    /// <summary>
    /// Generates the mover's moves along the line through the last move: all columns of that row
    /// when the mover goes horizontally, otherwise all rows of that column.
    /// </summary>
    float SearchAiPosition(AiBoard board, int row, int column, bool cpuToMove, int depthLeft, float cpuLead, float playerGain, int cpuTurnsTaken)
    {
        // The mover's own orientation. The CPU moves on the opposite axis to the player.
        bool moverLineHorizontal = cpuToMove ? !board.playerHorizontal : board.playerHorizontal;
        bool hasMove = false;
        // The CPU maximizes and the player minimizes; the extreme start values are replaced
        // whenever depthLeft > 0 and a free cell exists.
        float best = cpuToMove ? float.MinValue : float.MaxValue;
        int lineCount = moverLineHorizontal ? columns : rows;
        for (int line = 0; line < lineCount; line++)
        {
            int r = moverLineHorizontal ? row : line, c = moverLineHorizontal ? line : column;
            if (board.taken[r, c]) continue;
            hasMove = true;
            // At depth 0 the loop only proves that a move exists, and the position is then valued
            // by the raw cpuLead without the end-game bias.
            if (depthLeft <= 0) break;
            float value = SearchAiMove(board, r, c, cpuToMove, depthLeft - 1, cpuLead, playerGain, cpuTurnsTaken);
            best = cpuToMove ? Mathf.Max(best, value) : Mathf.Min(best, value);
        }
        // No free cell on the mover's line ends the game here, with ultimate hope allowed.
        if (!hasMove) return AiTerminalScore(cpuLead, playerGain, depthLeft, cpuTurnsTaken, true);
        if (depthLeft > 0) return best;
        return cpuLead;
    }

    /// <summary>
    /// Values a finished line from the CPU's side by adding the real score gap to the simulated
    /// lead. A win scores 1000 + gap + depthLeft * endGameSoonerWeight, so earlier wins rank
    /// higher. A draw scores 0.
    /// </summary>
    float AiTerminalScore(float cpuLead, float playerGain, int depthLeft, int cpuTurnsTaken, bool allowUltimateHope)
    {
        float differential = cpuScore - playerScore + cpuLead;
        float timingBias = depthLeft * endGameSoonerWeight;
        if (differential > 0f) return EndGameDecisiveBias + differential + timingBias;
        if (differential == 0f) return 0f;
        // A loss starts at -1000, scaled by ultimateHopeFactor when hope is allowed and
        // UltimateMohlaZachranit accepts the CPU moves taken. It then subtracts the timing bias
        // and the player's final score times losingDenyPlayerWeight. For example, CPU 20, player
        // 30 and lead +5 give a gap of -5.
        float lossMagnitude = EndGameDecisiveBias;
        if (allowUltimateHope && UltimateMohlaZachranit(cpuTurnsTaken)) lossMagnitude *= ultimateHopeFactor;
        return -lossMagnitude + differential - timingBias - (playerScore + playerGain) * losingDenyPlayerWeight;
    }

    /// <summary>
    /// Marks the ability discovered, then sends the kitty id to the paw effect and every other id
    /// to the shuffle effect. For the kitty, the board bonus sound is replaced by the CPU shuffle
    /// sound, and a missing icon falls back to the board ultimate icon.
    /// </summary>
    IEnumerator PlayUltimateEffect(string abilityId, AudioClip sound, bool showMessage = true, Sprite icon = null)
    {
        DiscoverUltimate(abilityId);
        if (abilityId == KittyUltimateId)
        {
            if (sound == boardUltimateBonusSound) sound = _cpuUltimateShuffleSound;
            yield return PlayKittyPawsEffect(sound, showMessage, icon ?? _ultimateBonusBoardIcon);
        }
        else
            yield return PlayUltimateShuffleEffect(sound, showMessage, icon);
    }

    IEnumerator PlayActorUltimateEffect(bool byPlayer)
    {
        // CPU side: a spoken cue, then its own ultimate id and sound.
        if (!byPlayer)
        {
            PlayInGameChatter(speechUltimate);
            yield return PlayUltimateEffect(_cpuUltimateId, _cpuUltimateShuffleSound);
            yield break;
        }

        // Without a granting opponent the id is empty, which never equals KittyUltimateId, so the
        // shuffle effect plays with the CPU sound and no icon.
        CpuOpponent ultimateOpponent = FindGrantedPlayerUltimateOpponent();
        yield return PlayUltimateEffect(
            ultimateOpponent != null ? ultimateOpponent.ultimateId : "",
            ultimateOpponent != null ? ultimateOpponent.ultimateShuffleSound : _cpuUltimateShuffleSound,
            true,
            ultimateOpponent != null ? ultimateOpponent.ultimateIconSprite : null);
    }

    /// <summary>
    /// Claims up to 4 + NextShuffleRandom(3) free cells one by one. Each gets a paw stamp and
    /// sound, then a visual clone that falls away while the real cell is cleared to taken, value 0
    /// and no bonus.
    /// </summary>
    IEnumerator PlayKittyPawsEffect(AudioClip sound, bool showMessage, Sprite pawSprite)
    {
        if (showMessage && messageUltimateImage != null) yield return PlayUltimateMessageFlyInOut(messageUltimateImage);
        List<Vector2Int> targets = new List<Vector2Int>();
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++) if (!taken[r, c]) targets.Add(new Vector2Int(r, c));
        int count = Mathf.Min(targets.Count, 4 + NextShuffleRandom(3));
        // Partial shuffle of the free list; only the first count entries are used.
        for (int i = 0; i < count; i++) { int j = i + NextShuffleRandom(targets.Count - i); (targets[i], targets[j]) = (targets[j], targets[i]); }
        // gameId is captured so that every wait can detect a restart or game over and stop before
        // touching the new board.
        int id = gameId;
        for (int i = 0; i < count; i++)
        {
            if (id != gameId || gameOver) yield break;
            Vector2Int target = targets[i];
            // Rechecked because the cell may have become taken since the list was built.
            if (!taken[target.x, target.y])
            {
                NumberMatrixCell cell = cells != null ? cells[target.x, target.y] : null;
                // Stamps and clones go under the ultimate message's parent when it exists, else
                // under the board.
                Transform screen = messageUltimateImage != null ? messageUltimateImage.transform.parent : board;
                if (cell != null && screen != null)
                {
                    // The cell's world position converted into that parent's local space.
                    Vector2 localPoint = screen.InverseTransformPoint(cell.RectTransform.position);
                    StartVfx(StampKittyPaw(screen, localPoint, pawSprite, i));
                }
                if (audio != null && sound != null) audio.PlaySfxNoDedup(sound, 0.75f);
                // 0.09 s matches the stamp's grow-in time in StampKittyPaw, so the tile drops once
                // the paw has landed.
                yield return new WaitForGameSeconds(0.09f);
                if (id != gameId || gameOver) yield break;
                if (cell != null && screen != null)
                {
                    // The falling tile is a copy of the cell set up with the same number and bonus
                    // icon, so the real cell can be cleared at once underneath it.
                    GameObject clone = Instantiate(cell.gameObject, cell.transform.parent);
                    clone.name = "KittyFallingTile";
                    NumberMatrixCell clonedCell = clone.GetComponent<NumberMatrixCell>();
                    clonedCell.Initialize(values[target.x, target.y]);
                    int clonedBonus = bonusTypes != null ? bonusTypes[target.x, target.y] : -1;
                    clonedCell.SetBonusIcon(GetBonusIconFor(clonedBonus), clonedBonus);
                    clonedCell.SetState(false, false, currentIsPlayer);
                    // Scripts other than graphics are disabled on the clone and raycasts are
                    // switched off, so it only draws and never takes input.
                    foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                        if (!(behaviour is Graphic)) behaviour.enabled = false;
                    foreach (Graphic graphic in clone.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                    // Reparented keeping its world pose, then re-anchored at the centre and placed
                    // at the converted point.
                    clone.transform.SetParent(screen, true);
                    RectTransform clonedRect = (RectTransform)clone.transform;
                    Vector2 screenPoint = screen.InverseTransformPoint(cell.RectTransform.position);
                    clonedRect.anchorMin = clonedRect.anchorMax = Vector2.one * 0.5f; clonedRect.anchoredPosition = screenPoint;
                    CanvasGroup group = clone.AddComponent<CanvasGroup>(); group.blocksRaycasts = false;
                    StartVfx(DropKittyTile(clonedRect, group, screenPoint, i));
                }
                // The live claim awards no score: the value becomes 0 and the bonus is removed, as
                // in the AI's paw model.
                taken[target.x, target.y] = true; if (originallyEmpty != null) originallyEmpty[target.x, target.y] = false;
                values[target.x, target.y] = 0;
                if (bonusTypes != null) bonusTypes[target.x, target.y] = -1;
                if (cell != null) { cell.SetBonusIcon(null); cell.HideNumberDisplay(); cell.SetState(true, false, currentIsPlayer); }
                // 0.24 s between tiles; skipped targets add no delay.
                yield return new WaitForGameSeconds(0.24f);
            }
        }
        // 0.65 s equals a stamp's lifetime, so the last stamp has finished before UpdateUI
        // refreshes the board.
        yield return new WaitForGameSeconds(0.65f);
        UpdateUI();
    }

    /// <summary>
    /// Draws one paw that shrinks from 1.65 to normal scale over 0.09 s and fades out between 0.16
    /// and 0.65 s, then destroys itself. Nothing is drawn without a sprite.
    /// </summary>
    IEnumerator StampKittyPaw(Transform parent, Vector2 point, Sprite sprite, int index)
    {
        if (sprite == null) yield break;
        GameObject go = new GameObject("KittyPawStamp", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Image image = go.GetComponent<Image>(); image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false;
        RectTransform rt = image.rectTransform; rt.anchorMin = rt.anchorMax = Vector2.one * 0.5f; rt.anchoredPosition = point;
        // 170 units square and tilted 12 to 28 degrees, alternating direction by index so that
        // consecutive stamps lean opposite ways.
        rt.sizeDelta = Vector2.one * 170f; rt.localRotation = Quaternion.Euler(0f, 0f, (index % 2 == 0 ? -1f : 1f) * UnityEngine.Random.Range(12f, 28f));
        float elapsed = 0f;
        // Alpha is also multiplied by enter, so the stamp fades in during the first 0.09 s and
        // never exceeds 0.9 opacity. GameClock.DeltaTime drives the timing.
        while (elapsed < 0.65f) { elapsed += GameClock.DeltaTime; float enter = Mathf.Clamp01(elapsed / 0.09f); rt.localScale = Vector3.one * Mathf.Lerp(1.65f, 1f, Mathf.SmoothStep(0f, 1f, enter)); float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.16f, 0.65f, elapsed)); image.color = new Color(1f, 0.85f, 1f, alpha * enter * 0.9f); yield return null; }
        Destroy(go);
    }
}
