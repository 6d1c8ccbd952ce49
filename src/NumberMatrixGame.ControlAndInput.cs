/*
 * Runs the player-facing control layer of the number-matrix game: per-frame input, stored start
 * state, snapshots, speech loading and tracking of transient visual effects. Update gives up when
 * GameClock is paused, then adds play time, and handles cursor, keyboard and mouse input only
 * while the turn phase is Selecting on a live, non-replay player turn. The Inject methods,
 * PrepareRestoreFromSnapshot and SetShuffleSeed only record fields for a later game start.
 * CaptureStateSnapshot copies the live grid, scores and turn; ApplySnapshotScoresAndTurn writes
 * scores and turn back. Effect coroutines run on a separate host component, and a shared counter
 * tracks how many are still in flight.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using MelvaRex;
using MelvaRex.Controls;
using MelvaRex.Sound;
using MelvaRex.Screen;
using MelvaRex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;

public partial class NumberMatrixGame : MonoBehaviour
{
    /// <summary>
    /// Effect coroutines run on a VfxCoroutineHost, which is found or added on first use, and not
    /// on this behaviour. StopAllCoroutines on this component, as in RestartCurrentLevel, therefore
    /// leaves them running. CleanupLeftoverTransientVfx stops them on the host instead.
    /// </summary>
    private Coroutine StartVfx(IEnumerator routine)
    {
        if (_vfxHost == null)
        {
            _vfxHost = GetComponent<VfxCoroutineHost>();
            if (_vfxHost == null)
            {
                _vfxHost = gameObject.AddComponent<VfxCoroutineHost>();
            }
        }
        // The counter goes up before the wrapper starts, so the decrement in TrackVfx always has a
        // matching increment.
        _runningVfx++;
        return _vfxHost.StartCoroutine(TrackVfx(routine));
    }

    private IEnumerator TrackVfx(IEnumerator routine)
    {
        yield return routine;
        // This line is reached only if the routine runs to the end. When the host's coroutines are
        // stopped it never runs, which is why cleanup resets the counter itself. The clamp keeps
        // the count at zero or above if it was reset while this routine was still running.
        _runningVfx = Mathf.Max(0, _runningVfx - 1);
    }

    /// <summary>
    /// Waits until no tracked effect is running or maxSeconds of GameClock time have passed. With
    /// the default of 3, a stuck effect delays the caller by about 3 seconds at most. If GameClock
    /// reports a zero delta, the cap does not advance.
    /// </summary>
    public IEnumerator WaitForTransientVfx(float maxSeconds = 3f)
    {
        float waited = 0f;
        while (_runningVfx > 0 && waited < maxSeconds)
        {
            waited += GameClock.DeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Stops every host coroutine and zeroes the counter. It then destroys any child of the board,
    /// or of the ultimate message image's parent, whose name starts with one of the effect
    /// prefixes. Destroy is deferred to the end of the frame, so the destroyed objects still show
    /// in the hierarchy until then.
    /// </summary>
    private void CleanupLeftoverTransientVfx()
    {
        if (_vfxHost != null)
        {
            _vfxHost.StopAllCoroutines();
        }
        _runningVfx = 0;
        string[] prefixes = new string[]
        {
            "FallingBottle", "BombParticle", "BombFlash", "BombShockwave", "BombSmoke",
            "NumberFlyClone", "TntFlame", "TeleportCollapse", "LightningStrike",
            "MatrixBonusEffect", "KittyPawStamp", "KittyFallingTile"
        };
        // The second root is null when there is no ultimate message image, and the loop skips it.
        Transform[] roots = new Transform[]
        {
            board,
            messageUltimateImage != null ? messageUltimateImage.rectTransform.parent : null
        };
        for (int r = 0; r < roots.Length; r++)
        {
            Transform root = roots[r];
            if (root == null) continue;
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                bool remove = false;
                for (int p = 0; p < prefixes.Length; p++)
                {
                    if (child.name.StartsWith(prefixes[p]))
                    {
                        remove = true;
                        break;
                    }
                }
                if (remove) Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// DestroyImmediate removes each cell at once, so a rebuild in the same frame sees an empty
    /// board. Walking backwards keeps the remaining indices valid as children disappear.
    /// </summary>
    public void ClearBoardCells()
    {
        if (board == null) return;
        for (int i = board.childCount - 1; i >= 0; i--)
            DestroyImmediate(board.GetChild(i).gameObject);
        // Drop cached refs.
        cells = null;
    }

    /// <summary>
    /// Unity's null check is also true for objects that were already destroyed, so clones removed
    /// elsewhere are skipped here.
    /// </summary>
    public void ClearFlyClones()
    {
        for (int i = 0; i < _flyClones.Count; i++)
        {
            if (_flyClones[i] != null) DestroyImmediate(_flyClones[i]);
        }
        _flyClones.Clear();
    }

    // Lazily created full-stretch layer for fly clones, under the parent screen
    // (or the board's root when there is none).
    private RectTransform FlyLayer
    {
        // The layer is built once and cached. Its anchors cover the whole parent and its offsets
        // are zero, so it fills the parent exactly. SetAsLastSibling puts it after its siblings so
        // that, in UGUI drawing order, clones render above them.
        get
        {
            if (_flyLayer != null) return _flyLayer;
            BaseScreen parent = GetComponentInParent<BaseScreen>();
            Transform parentTf = parent != null ? parent.transform : board.root;
            GameObject go = new GameObject("FlyCloneLayer", typeof(RectTransform));
            _flyLayer = (RectTransform)go.transform;
            _flyLayer.SetParent(parentTf, false);
            _flyLayer.anchorMin = Vector2.zero;
            _flyLayer.anchorMax = Vector2.one;
            _flyLayer.offsetMin = Vector2.zero;
            _flyLayer.offsetMax = Vector2.zero;
            _flyLayer.localScale = Vector3.one;
            _flyLayer.SetAsLastSibling();
            return _flyLayer;
        }
    }

    /// <summary>
    /// The three overloads form a chain: this one passes null bonus types. The seven-argument form
    /// stores the pre-taken grid and then calls the six-argument form, which stores everything
    /// else. The six-argument form never touches _injectedBoardPreTaken, so a value from an earlier
    /// call stays in place.
    /// </summary>
    public void InjectBoardAndStart(int[,] boardValues, int startRow, int startColumn, bool startIsPlayer, bool startPlayerHorizontal)
    {
        InjectBoardAndStart(boardValues, null, startRow, startColumn, startIsPlayer, startPlayerHorizontal);
    }

    public void InjectBoardAndStart(
        int[,] boardValues,
        int[,] boardBonusTypes,
        bool[,] boardPreTaken,
        int startRow,
        int startColumn,
        bool startIsPlayer,
        bool startPlayerHorizontal)
    {
        _injectedBoardPreTaken = boardPreTaken;
        InjectBoardAndStart(boardValues, boardBonusTypes, startRow, startColumn, startIsPlayer, startPlayerHorizontal);
    }

    public void InjectBoardAndStart(
        int[,] boardValues,
        int[,] boardBonusTypes,
        int startRow,
        int startColumn,
        bool startIsPlayer,
        bool startPlayerHorizontal)
    {
        // These assignments only record values. Nothing on the live board changes here.
        _injectedBoardValues = boardValues;
        _injectedBoardBonusTypes = boardBonusTypes;
        _injectedStartRow = startRow;
        _injectedStartColumn = startColumn;
        _injectedStartIsPlayer = startIsPlayer;
        _injectedStartPlayerHorizontal = startPlayerHorizontal;
    }

    /// <summary>
    /// Only stores the scores for a later start; the current playerScore and cpuScore are not
    /// changed.
    /// </summary>
    public void InjectStartScores(int playerScoreAtStart, int cpuScoreAtStart)
    {
        _injectedStartPlayerScore = playerScoreAtStart;
        _injectedStartCpuScore = cpuScoreAtStart;
    }

    /// <summary>
    /// The two-argument form sets the injected bonus types to null, so bonus types from an earlier
    /// three-argument call do not carry over.
    /// </summary>
    public void InjectExplicitGrid(int[,] cellValues, bool[,] preTaken)
    {
        _injectedExplicitValues = cellValues;
        _injectedExplicitPreTaken = preTaken;
        _injectedBonusTypes = null;
    }

    public void InjectExplicitGrid(int[,] cellValues, bool[,] preTaken, int[,] bonusTypes)
    {
        _injectedExplicitValues = cellValues;
        _injectedExplicitPreTaken = preTaken;
        _injectedBonusTypes = bonusTypes;
    }

    /// <summary>
    /// Returns null until a grid exists. Arrays are cloned, and because they hold value types the
    /// clone is a full copy, so later moves leave the snapshot unchanged.
    /// </summary>
    public GameStateSnapshot CaptureStateSnapshot()
    {
        if (values == null || taken == null) return null;
        int[,] bonusSnap = null;
        if (bonusTypes != null)
        {
            bonusSnap = new int[rows, columns];
            // Taken cells are stored as -1, so they come back with no bonus: a taken cell with
            // bonus type 3 is saved as -1.
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    bonusSnap[r, c] = taken[r, c] ? -1 : bonusTypes[r, c];
        }

        return new GameStateSnapshot
        {
            rows = rows,
            columns = columns,
            values = (int[,])values.Clone(),
            taken = (bool[,])taken.Clone(),
            originalHoles = originallyEmpty != null ? (bool[,])originallyEmpty.Clone() : null,
            bonusTypes = bonusSnap,
            bonusLevelTargets = _bonusLevelTargets != null ? (string[,])_bonusLevelTargets.Clone() : null,
            playerScore = playerScore,
            cpuScore = cpuScore,
            currentIsPlayer = currentIsPlayer,
            playerIsHorizontal = playerHorizontal,
            cursorRow = playerCursorRow,
            cursorColumn = playerCursorColumn
        };
    }

    /// <summary>
    /// Loads the snapshot's grid, bonus targets, cursor and turn as the injected
    /// start state for the next game. Does not call UpdateUI.
    /// </summary>
    public void PrepareRestoreFromSnapshot(GameStateSnapshot snap)
    {
        // rows and columns change immediately, but the grid itself only waits as injected state.
        // The snapshot is cloned again so the same snapshot can be restored more than once. Scores
        // and original holes are not set here; ApplySnapshotScoresAndTurn handles them.
        if (snap == null) return;
        rows = snap.rows;
        columns = snap.columns;
        InjectExplicitGrid(
            (int[,])snap.values.Clone(),
            (bool[,])snap.taken.Clone(),
            snap.bonusTypes != null ? (int[,])snap.bonusTypes.Clone() : null);
        InjectBonusLevelTargets(snap.bonusLevelTargets != null ? (string[,])snap.bonusLevelTargets.Clone() : null);
        InjectStartPosition(snap.cursorRow, snap.cursorColumn);
        // Lets the restored start sit on a taken cell, which the saved cursor position may be.
        _injectedStartAllowTaken = true;
        _injectedStartIsPlayer = snap.currentIsPlayer;
        _injectedStartPlayerHorizontal = snap.playerIsHorizontal;
    }

    /// <summary>
    /// Starts a bonus grid: both scores at 0 and the player to move.
    /// </summary>
    public void BeginBonusLevel()
    {
        playerScore = 0;
        cpuScore = 0;
        currentIsPlayer = true;
        // The cursor is moved to the current player's position before UpdateUI, so the refreshed
        // UI shows the new position.
        MoveCursorToCurrentPlayerPosition();
        UpdateUI();
        RefreshScoreTextsImmediate();
    }

    public void ApplySnapshotScoresAndTurn(GameStateSnapshot snap)
    {
        if (snap == null) return;
        playerScore = snap.playerScore;
        cpuScore = snap.cpuScore;
        currentIsPlayer = snap.currentIsPlayer;
        // When the snapshot has no original-holes grid, the current originallyEmpty is kept and
        // not cleared.
        if (snap.originalHoles != null) originallyEmpty = (bool[,])snap.originalHoles.Clone();
        UpdateUI();
        RefreshScoreTextsImmediate();
    }

    /// <summary>
    /// A null row or column means no injected start position.
    /// </summary>
    public void InjectStartPosition(int? row, int? column)
    {
        _injectedStartRow = row;
        _injectedStartColumn = column;
    }

    public void AllowInjectedStartOnTakenCell()
    {
        _injectedStartAllowTaken = true;
    }

    /// <summary>
    /// Has no bounds or null check: indices must be inside a grid that has been built.
    /// </summary>
    public int GetCellValue(int row, int column)
    {
        return values[row, column];
    }

    /// <summary>
    /// Returns -1 when there is no bonus grid. The same -1 marks taken cells in snapshots, and
    /// GetCursorBonusType treats any negative value as no bonus.
    /// </summary>
    public int GetBonusType(int row, int column)
    {
        if (bonusTypes == null) return -1;
        return bonusTypes[row, column];
    }

    /// <summary>
    /// Returns false before a grid exists; once it exists, the indices must still be in range.
    /// </summary>
    public bool IsCellTaken(int row, int column)
    {
        return taken != null && taken[row, column];
    }

    // Player's score plus the bonus display offset.
    public int DisplayedPlayerScore
    {
        // The sum uses _bonusScoreDisplayOffset. InjectBonusScoreDisplayOffset only sets the
        // separate injected field. Example: playerScore 40 with an offset of 120 displays 160.
        get => playerScore + _bonusScoreDisplayOffset;
    }

    public void InjectBonusScoreDisplayOffset(int parentScore)
    {
        _injectedBonusScoreDisplayOffset = parentScore;
    }

    public int PlayerScore { get { return playerScore; } }
    public int CpuScore { get { return cpuScore; } }

    public int ShuffleSeed { get { return _shuffleSeed; } }

    // Sets the seed the shuffle RNG starts from, so a board layout can be reproduced.
    public void SetShuffleSeed(int seed)
    {
        // Only the stored seed changes. An RNG that NextShuffleRandom has already created keeps
        // its old sequence unless _shuffleRng is cleared elsewhere.
        _shuffleSeed = seed;
        _shuffleSeedInjected = true;
    }

    // Seeded stand-in for UnityEngine.Random.Range(0, exclusiveMax) so the same
    // draws can be reproduced from a stored seed.
    private int NextShuffleRandom(int exclusiveMax)
    {
        // The RNG is created on the first draw from whatever seed is set at that moment. Next(5)
        // returns 0 to 4, and Next(0) returns 0.
        if (_shuffleRng == null) _shuffleRng = new System.Random(_shuffleSeed);
        return _shuffleRng.Next(exclusiveMax);
    }

    public void LoadSpeechFor(string speechId, string enemyGroupId, string languageCode)
    {
        // An empty speechId returns early and leaves all previously loaded clips untouched.
        // Otherwise each of the twelve clip fields is overwritten, and any clip not found becomes
        // null.
        if (string.IsNullOrEmpty(speechId)) return;

        // Fallback: Speech/<lang>/<speechId>/<file> → Speech/<lang>/<enemyGroupId>/<file>
        speechYourTurn = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "your");
        speechMyTurn = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "my");
        speechPositive = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "positive");
        speechNegative = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "negative");
        speechNeutral = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "neutral");
        speechPlayerLost = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "lose");
        speechPlayerWon = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "win");
        speechDraw = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "draw");
        speechLetsPlay = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "letsplay");
        speechBonus = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "bonus");
        speechTake = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "take");
        speechUltimate = LoadSpeechClipWithGroupFallback(languageCode, speechId, enemyGroupId, "ultimate");
    }

    /// <summary>Loads <c>Resources/Speech/&lt;lang&gt;/&lt;speechId&gt;/&lt;file&gt;</c>.
    /// Falls back to English if the requested locale lacks the clip, then to
    /// <c>Speech/&lt;lang&gt;/&lt;enemyGroupId&gt;/&lt;file&gt;</c> (and its English
    /// variant).</summary>
    private AudioClip LoadSpeechClipWithGroupFallback(string lang, string speechId, string enemyGroupId, string fileName)
    {
        // Lookup order for lang "de", speechId "a" and group "b": Speech/de/a, then Speech/en/a,
        // then Speech/de/b, then Speech/en/b, each followed by the file name. The English retries
        // are skipped when lang is already "en". The group paths are skipped when the group is
        // empty or equal to speechId, since those paths were already tried.
        AudioClip clip = Resources.Load<AudioClip>("Speech/" + lang + "/" + speechId + "/" + fileName);
        if (clip != null) return clip;
        if (lang != "en")
        {
            clip = Resources.Load<AudioClip>("Speech/en/" + speechId + "/" + fileName);
            if (clip != null) return clip;
        }
        if (!string.IsNullOrEmpty(enemyGroupId) && enemyGroupId != speechId)
        {
            clip = Resources.Load<AudioClip>("Speech/" + lang + "/" + enemyGroupId + "/" + fileName);
            if (clip != null) return clip;
            if (lang != "en")
            {
                clip = Resources.Load<AudioClip>("Speech/en/" + enemyGroupId + "/" + fileName);
                if (clip != null) return clip;
            }
        }
        return null;
    }

    public Coroutine ForceTakeCell(int row, int column)
    {
        // Resolving is set before the coroutine starts, so IsTakingCell reports true at once and
        // Update's Selecting check blocks player input while the take runs.
        _turnPhase = TurnPhase.Resolving;
        return StartCoroutine(TakeCell(row, column, gameId));
    }

    public Coroutine ForceUseUltimate(bool byPlayer)
    {
        // The turn owner is set first because the routine reads currentIsPlayer to pick whose
        // effect and cooldown apply.
        currentIsPlayer = byPlayer;
        _turnPhase = TurnPhase.Resolving;
        return StartCoroutine(ForceUseUltimateRoutine());
    }

    // Plays the ultimate effect without the cooldown check, then starts the
    // actor's cooldown and finishes the turn.
    private IEnumerator ForceUseUltimateRoutine()
    {
        // The game id is captured before the effect plays. If a new game started or the game ended
        // during the effect, the routine stops without touching cooldowns or finishing the turn.
        int id = gameId;
        yield return PlayActorUltimateEffect(currentIsPlayer);
        if (id != gameId || gameOver) yield break;

        if (currentIsPlayer)
            _playerUltimateCooldownRemaining = playerUltimateCooldownTurns;
        else
        {
            _cpuUltimateCooldownRemaining = _cpuUltimateCooldownTurns;
            // Clears the CPU's forced first use once the CPU has used its ultimate.
            _cpuUltimateForceFirstUse = false;
        }
        UpdateUltimateCooldownUI();
        FinishUltimateAsTurn(id);
    }

    private IEnumerator WaitForContinue()
    {
        // Outside replay mode this waits for a key with no time limit. In replay mode it also ends
        // once replayAutoContinueDelay of GameClock time has passed.
        float elapsed = 0f;
        while (!AnyKeyPressed())
        {
            if (replayMode)
            {
                elapsed += GameClock.DeltaTime;
                if (elapsed >= replayAutoContinueDelay)
                    yield break;
            }
            yield return null;
        }
    }

    public TurnPhase Phase { get { return _turnPhase; } }

    public bool IsInIntroPhase { get { return _turnPhase == TurnPhase.Intro; } }

    // Numbered log of every move made so far this run, in order played
    // (most recent last).
    public System.Collections.Generic.IReadOnlyList<string> MoveHistory
    {
        get
        {
            // Builds a new list on every read, numbered from 1, so the caller gets a copy and
            // cannot change _moveHistory through it.
            var lines = new System.Collections.Generic.List<string>(_moveHistory.Count);
            for (int i = 0; i < _moveHistory.Count; i++)
                lines.Add((i + 1) + ". " + FormatMoveHistoryEntry(_moveHistory[i]));
            return lines;
        }
    }

    public bool IsTakingCell { get { return _turnPhase == TurnPhase.Resolving; } }

    /// <summary>
    /// While in Intro, Update's Selecting check blocks all player input.
    /// </summary>
    public void EnterIntroPhase() { _turnPhase = TurnPhase.Intro; }
    public void ExitIntroPhase()
    {
        // The guard means repeated calls, for example through ResumeFromPause, begin the turn only
        // once.
        if (_turnPhase != TurnPhase.Intro) return;
        _turnPhase = TurnPhase.Selecting;
        UpdateUI();
        BeginTurn(gameId);
    }
    // Sound property accessors forward to GameSounds.Instance.
    public AudioClip boardUltimateBonusSound => Sounds.boardUltimateBonus;

    public Sprite CurrentUltimateBonusIcon => _ultimateBonusBoardIcon;

    public AudioClip bombExplosionSound => Sounds.bombExplosion;
    public AudioClip diamondPickupSound => Sounds.diamondPickup;

    public bool PlayerHasUltimate { get { return _playerHasUltimate; } }

    public bool PlayerUltimateReady
    {
        // Always false in replay mode, even when the replay grants the ultimate.
        get { return _playerHasUltimate && !replayMode && _playerUltimateCooldownRemaining <= 0; }
    }

    public void SetReplayPlayerHasUltimate(bool value) { _replayPlayerHasUltimate = value; }

    private bool ResolvePlayerHasUltimate()
    {
        // In replay mode the value set through SetReplayPlayerHasUltimate is used; otherwise the
        // "ultimate" inventory item decides, and the result is false when PersistenceManager is
        // missing.
        if (replayMode) return _replayPlayerHasUltimate;
        return PersistenceManager.Instance != null && PersistenceManager.Instance.PlayerHasInventoryItem("ultimate");
    }

    private int PlayerUltimateCooldownTurns
    {
        get
        {
            // A granting opponent's cooldown wins only when it is positive; otherwise the
            // serialized field is used.
            CpuOpponent granted = FindGrantedPlayerUltimateOpponent();
            if (granted != null && granted.ultimateCooldownTurns > 0)
                return granted.ultimateCooldownTurns;
            return playerUltimateCooldownTurns;
        }
    }

    public void PlayLetsPlaySpeech() { PlaySpeech(speechLetsPlay); }
    public void PlayBonusSpeech() { PlaySpeech(speechBonus); }

    // Loads the bonus speech clip from the given ids if none is loaded yet.
    public void EnsureBonusSpeech(string fallbackSpeechId, string fallbackGroupId, string languageCode)
    {
        // Never replaces a bonus clip that is already loaded, so a clip from LoadSpeechFor takes
        // priority.
        if (speechBonus != null) return;
        if (string.IsNullOrEmpty(fallbackSpeechId)) return;
        speechBonus = LoadSpeechClipWithGroupFallback(languageCode, fallbackSpeechId, fallbackGroupId, "bonus");
    }

    public int CursorRow { get { return playerCursorRow; } }
    public int CursorColumn { get { return playerCursorColumn; } }

    /// <summary>
    /// Finds the first and last untaken index along the current row on a horizontal turn, or along
    /// the current column otherwise, using currentRow and currentColumn and not the cursor.
    /// Example: in 5 columns with columns 0, 1 and 4 taken, it gives min 2 and max 3. Returns false
    /// with -1 bounds when the whole line is taken.
    /// </summary>
    public bool TryGetActiveRangeBounds(out int minIndex, out int maxIndex)
    {
        minIndex = -1;
        maxIndex = -1;
        if (taken == null) return false;
        if (IsHorizontalTurn())
        {
            for (int c = 0; c < columns; c++)
            {
                if (taken[currentRow, c]) continue;
                if (minIndex < 0) minIndex = c;
                maxIndex = c;
            }
        }
        else
        {
            for (int r = 0; r < rows; r++)
            {
                if (taken[r, currentColumn]) continue;
                if (minIndex < 0) minIndex = r;
                maxIndex = r;
            }
        }
        return minIndex >= 0;
    }

    public int? GetCursorCellValue()
    {
        // Null when there is no grid, the cursor is outside the grid, or the cursor cell is
        // already taken.
        if (taken == null || values == null) return null;
        if (playerCursorRow < 0 || playerCursorRow >= rows || playerCursorColumn < 0 || playerCursorColumn >= columns) return null;
        if (taken[playerCursorRow, playerCursorColumn]) return null;
        return values[playerCursorRow, playerCursorColumn];
    }

    public int? GetCursorBonusType()
    {
        if (taken == null || bonusTypes == null) return null;
        if (playerCursorRow < 0 || playerCursorRow >= rows || playerCursorColumn < 0 || playerCursorColumn >= columns) return null;
        if (taken[playerCursorRow, playerCursorColumn]) return null;
        int bt = bonusTypes[playerCursorRow, playerCursorColumn];
        // Negative bonus types mean no bonus and are returned as null.
        return bt >= 0 ? bt : (int?)null;
    }

    public event Action OnBoardTransition;

    /// <summary>
    /// Shows or hides the board and the turn text, then clears in-flight fly
    /// clones and fires OnBoardTransition.
    /// </summary>
    public void SetBoardVisible(bool visible)
    {
        // Scaling to zero hides the board but keeps its objects active.
        if (board != null) board.localScale = visible ? Vector3.one : Vector3.zero;
        if (turnText != null) turnText.gameObject.SetActive(visible);
        RaiseBoardTransition();
    }

    /// <summary>
    /// Fly clones are destroyed before subscribers are notified, so handlers never see clones left
    /// over from the old board.
    /// </summary>
    private void RaiseBoardTransition()
    {
        ClearFlyClones();
        OnBoardTransition?.Invoke();
    }

    /// <summary>
    /// Clears the Intro phase so play resumes. No-op if we're already past Intro.
    /// </summary>
    public void ResumeFromPause()
    {
        ExitIntroPhase();
    }

    /// <summary>
    /// Restarts the level currently in progress: scales the board down, lets
    /// story mode prepare the restart, then starts a new game.
    /// </summary>
    public void RestartCurrentLevel()
    {
        // This stops only coroutines on this component; effects on the VFX host keep running.
        // Entering Intro blocks input while the board scales down.
        StopAllCoroutines();
        EnterIntroPhase();
        StartCoroutine(RestartCurrentLevelRoutine());
    }

    private IEnumerator RestartCurrentLevelRoutine()
    {
        yield return AnimateBoardScaleDown();

        if (StoryModeManager.Instance != null)
            StoryModeManager.Instance.PrepareLevelRestart(this);

        NewGame();
    }

    /// <summary>
    /// These read the live row, column and turn fields, not separately stored start values.
    /// </summary>
    public int StartRow { get { return currentRow; } }
    public int StartColumn { get { return currentColumn; } }
    public bool StartIsPlayer { get { return currentIsPlayer; } }
    public bool StartPlayerHorizontal { get { return playerHorizontal; } }

    public static string GetDifficultyLabel(Difficulty value)
    {
        // For a value named Hard the key is "difficulty.hard". A lookup that returns the key
        // unchanged is treated as missing, and the enum name is used instead, as it is when
        // LocalizationManager is absent.
        string key = "difficulty." + value.ToString().ToLowerInvariant();
        var loc = LocalizationManager.Instance;
        if (loc == null) return value.ToString();
        string v = loc.Get(key);
        return v != key ? v : value.ToString();
    }

    public AudioClip hiScoreStampSound => Sounds.hiScoreStamp;

    /// <summary>
    /// Static, so one total is shared by all instances and outlives any single game object.
    /// </summary>
    public static int RunningTotalScore { get { return _runningTotalScore; } }

    public static void SetRunningTotalScore(int total) { _runningTotalScore = total; }

    public static void ResetRunningTotalScore() { _runningTotalScore = 0; }

    public AudioClip scoreCountTickSound => Sounds.gameOverScoreTick;
    /// <summary>
    /// Reads GameSounds.Instance on every access, so the sound clip properties need that instance
    /// to exist when they are read.
    /// </summary>
    private static GameSounds Sounds => GameSounds.Instance;
    public AudioClip cursorMoveSound => Sounds.boardCursorMove;
    public AudioClip cursorSelectSound => Sounds.boardCursorSelect;
    public AudioClip positivePickupSound => Sounds.pickupPositive;
    public AudioClip negativePickupSound => Sounds.pickupNegative;
    public AudioClip neutralPickupSound => Sounds.pickupNeutral;
    public AudioClip playerTurnSound => Sounds.playerTurn;
    public AudioClip cpuTurnSound => Sounds.cpuTurn;
    public AudioClip playerWinSound => Sounds.playerWin;
    public AudioClip playerLoseSound => Sounds.playerLose;
    public AudioClip playerDrawSound => Sounds.playerDraw;
    public bool IsGameOver { get { return gameOver; } }

    private void Awake()
    {
        // Awake also records the ultimate message's anchored position once, before any animation
        // moves it.
        if (newGameButton != null)
            newGameButton.onClick.AddListener(NewGame);
        if (playerUltimateStar != null)
        {
            Button starButton = playerUltimateStar.GetComponent<Button>();
            if (starButton != null)
                starButton.onClick.AddListener(HandlePlayerUltimateClick);
        }
        if (messageUltimateImage != null)
            _ultimateMessageRestPos = messageUltimateImage.rectTransform.anchoredPosition;
    }

    private void Start()
    {
        if (audio != null)
        {
            audio.StartMusic();
        }
    }

    private void TickPlayTime()
    {
        // Time is added only in active story mode, outside replay and before game over, and only
        // while a persisted model exists.
        if (replayMode || gameOver) return;
        StoryModeManager sm = StoryModeManager.Instance;
        if (sm == null || !sm.IsActive) return;
        PersistenceManager pm = PersistenceManager.Instance;
        if (pm == null || pm.Model == null) return;
        // Unscaled per-frame time, so slowed game time doesn't change the play-time stat.
        pm.Model.PLAY_SECONDS += UnityEngine.Time.unscaledDeltaTime;
    }

    private void Update()
    {
        // While paused, nothing runs, including play-time counting and the previous-frame
        // tracking.
        if (GameClock.Paused) return;

        TickPlayTime();

        // justReady is true only on the first frame the player can select. Example: not ready last
        // frame and ready now gives true; on the next ready frame it is false.
        bool ready = _turnPhase == TurnPhase.Selecting && !replayMode && !gameOver && currentIsPlayer;
        bool justReady = ready && !_wasPlayerSelectableLastFrame;
        _wasPlayerSelectableLastFrame = ready;

        // Cursor updates, keyboard navigation and mouse picks all require ready.
        if (!ready) return;

        UpdatePlayerCursor(justReady);
        HandleKeyboardNavigation();

        // Mouse clicks are handled here: the cell under the mouse is picked by
        // SelectPlayerCell on a press, or when the button is still held as the
        // player's turn begins.
        Mouse mouse = KeyBinds.MouseFor(KeyBinds.InputContext.Game);
        bool mousePressedThisFrame = mouse != null && mouse.leftButton.wasPressedThisFrame;
        bool mouseHeldAfterMove = justReady && mouse != null && mouse.leftButton.isPressed;

        // Suppress grid clicks while the cursor is over a non-board UI element (e.g. the
        // ultimate star), so a click meant for that element doesn't also take a cell.
        if (IsPointerOverNonBoardUI()) return;

        if (mousePressedThisFrame || mouseHeldAfterMove)
        {
            SelectPlayerCell();
        }
    }

    // Returns true when the topmost UI element under the mouse isn't part of
    // the board grid. Used to suppress board clicks hidden behind non-board
    // buttons.
    private bool IsPointerOverNonBoardUI()
    {
        // Uses Mouse.current here, while Update reads the mouse through KeyBinds.MouseFor. The
        // shared scratch list is cleared and reused on each call. EventSystem sorts raycast
        // results, so index 0 is the topmost hit. An empty result returns false, which lets the
        // board click through.
        if (EventSystem.current == null || Mouse.current == null) return false;
        var pointer = new PointerEventData(EventSystem.current)
        {
            position = Mouse.current.position.ReadValue()
        };
        _uiRaycastResultsScratch.Clear();
        EventSystem.current.RaycastAll(pointer, _uiRaycastResultsScratch);
        if (_uiRaycastResultsScratch.Count == 0) return false;
        return _uiRaycastResultsScratch[0].gameObject
            .GetComponentInParent<NumberMatrixCell>() == null;
    }

    private void HandleKeyboardNavigation()
    {
        // The ultimate hotkey is read in the Game input context, but movement and confirm are read
        // in the Screen context. On a horizontal turn, next and previous map to right and left;
        // otherwise they map to down and up.
        if (!KeyBinds.Allows(KeyBinds.InputContext.Game)) return;

        // Game-level hotkeys are serviced every frame regardless of arrow-key
        // repeat state below.
        if (KeyBinds.WasPressed(InputActionId.GameUltimate, KeyBinds.InputContext.Game))
            HandlePlayerUltimateClick();

        InputActionId moveNext = IsHorizontalTurn() ? InputActionId.GameRight : InputActionId.GameDown;
        InputActionId movePrev = IsHorizontalTurn() ? InputActionId.GameLeft : InputActionId.GameUp;
        bool nextHeld = KeyBinds.IsHeld(moveNext, KeyBinds.InputContext.Screen);
        bool prevHeld = KeyBinds.IsHeld(movePrev, KeyBinds.InputContext.Screen);
        bool nextPressed = KeyBinds.WasPressed(moveNext, KeyBinds.InputContext.Screen);
        bool prevPressed = KeyBinds.WasPressed(movePrev, KeyBinds.InputContext.Screen);

        // Hold-to-repeat. Fires the initial edge first, then after `keyRepeatInitialDelay`
        // emits a synthesized press for the held direction every `keyRepeatInterval` seconds.
        // Releasing both keys resets the clock.
        if (!nextHeld && !prevHeld)
        {
            // A timer of -1 means no repeat is pending.
            _keyRepeatTimer = -1f;
        }
        else if (nextPressed || prevPressed)
        {
            // A fresh press restarts the initial delay. If both keys are pressed in the same
            // frame, the forward direction is recorded, and the move below also goes forward.
            _keyRepeatTimer = keyRepeatInitialDelay;
            _keyRepeatWasMoveNext = nextPressed;
        }
        else if (_keyRepeatTimer >= 0f)
        {
            _keyRepeatTimer -= GameClock.DeltaTime;
            if (_keyRepeatTimer <= 0f)
            {
                // Repeat the direction that started the hold, if it is still held.
                if (_keyRepeatWasMoveNext && nextHeld) nextPressed = true;
                else if (!_keyRepeatWasMoveNext && prevHeld) prevPressed = true;
                // The timer is reloaded even when the starting direction was released. With only
                // the other key held, no move fires until that key produces a fresh press. Example
                // with a delay of 0.4 and an interval of 0.1: a held key moves at 0, about 0.4,
                // about 0.5 and so on.
                _keyRepeatTimer = keyRepeatInterval;
            }
        }

        if (nextPressed || prevPressed)
        {
            List<Vector2Int> moves = GetValidMoves();
            // With no valid moves, the method returns here, so a confirm press in the same frame
            // is also ignored.
            if (moves.Count == 0) return;

            // Cells move left-to-right / top-to-bottom. A forward step lands on the
            // cell positionally after the cursor along the active axis, even when
            // GetValidMoves does not iterate in board order; see DirectionalMoveIndex
            // for the wrap-around fallbacks.
            int currentIndex = DirectionalMoveIndex(
                moves, playerCursorRow, playerCursorColumn, IsHorizontalTurn(), nextPressed);
            // The cursor fields are updated before MoveCursor so they match the highlighted cell.
            playerCursorRow = moves[currentIndex].x;
            playerCursorColumn = moves[currentIndex].y;
            MoveCursor(moves[currentIndex].x, moves[currentIndex].y);
            PlayCursorMoveSound();
        }

        if (KeyBinds.WasPressed(InputActionId.GameConfirm, KeyBinds.InputContext.Screen))
            SelectPlayerCell();
    }

    // Pick the index in `moves` that +1 should hop to from the cursor's axis position
    // along the active scan direction. When `forward` is true, that's the first move
    // positioned strictly after the cursor (along the axis), falling back to index 0
    // when the cursor is at or past the last move's axis position. When `forward` is
    // false, it's the last move positioned strictly before the cursor, falling back
    // to the last move index when nothing precedes it.
    private static int DirectionalMoveIndex(
        List<Vector2Int> moves, int cursorRow, int cursorColumn, bool horizontal, bool forward)
    {
        // Returns -1 for an empty list; the caller checks the count first. Trace for a horizontal
        // turn with moves at columns 0, 3 and 5 and the cursor at 2: forward gives index 1 (column
        // 3), backward gives index 0. From column 5, forward finds nothing greater and wraps to
        // index 0. From column 0, backward finds nothing smaller and wraps to index 2. Backward
        // picks the last match in list order, which is the nearest only if the list is sorted.
        if (moves.Count == 0) return -1;
        int cursorAxis = horizontal ? cursorColumn : cursorRow;
        int fallback = forward ? 0 : moves.Count - 1;
        for (int i = 0; i < moves.Count; i++)
        {
            int axis = horizontal ? moves[i].y : moves[i].x;
            if (forward && axis > cursorAxis) return i;
            if (!forward && axis < cursorAxis) fallback = i;
        }
        return fallback;
    }

    // Resolves whether the player has the ultimate and updates the star icon
    // right away.
    public void ResolvePlayerUltimateIconEarly()
    {
        // Resolves ownership again on every call. Ownership is stored even when there is no star
        // object. The icon and tooltip are applied only when the player owns the ultimate.
        _playerHasUltimate = ResolvePlayerHasUltimate();
        if (playerUltimateStar == null) return;
        playerUltimateStar.SetActive(_playerHasUltimate);
        if (!_playerHasUltimate) return;
        ApplyPlayerUltimateIconAndTooltip();
    }
}
