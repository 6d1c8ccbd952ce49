/*
 * Runs a Story playthrough on top of a NumberMatrixGame. StartStory picks the mode, the starting
 * level and a fresh replay. PrepareGame then applies the current LevelData to the game and
 * subscribes to five of its events. The handlers do three things: append a replay entry at each
 * game start, log each move with the scores after it, and store the final scores. On game-over
 * cleanup they repeat the level on a draw, advance on a win, and otherwise save the replay and
 * broadcast OnStoryRunEnded. The class also looks up bonus levels and keeps a cached set of bonus
 * types that Story can reach.
 */
using System;
using System.Collections.Generic;
using MelvaRex;
using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using MelvaRex.Replay;
using MelvaRex.Stats;
using UnityEngine;

/// <summary>
/// Runtime autorita pro Story mod: sekvence levelu, postup na dalsi uroven
/// a ukladani replayu.
/// </summary>
public class StoryModeManager : MelvaRex.Utils.Singleton<StoryModeManager>
{
    /// <summary>
    /// Sequential plays levels in list order and persists progress. NeverEnding draws a random
    /// level on each advance, and IsLastLevel is never true for it.
    /// </summary>
    public enum Mode
    {
        Sequential,
        NeverEnding
    }

    [Header("Editor: volitelna testovaci sekvence")]
    [Tooltip("VYPNUTO = automaticky DEMO/FULL podle Tools > Rezim v editoru. ZAPNUTO = v editoru pouzit testovaci textak nize. Build vzdy pouzije svou DEMO/RELEASE sekvenci.")]
    [SerializeField] private bool useEditorSequenceOverride = false;

    [Tooltip("Volitelny testovaci seznam LevelData souboru. Pouzije se jen se zapnutym prepinacem vyse. Prazdne = automaticky podle rezimu editoru.")]
    [SerializeField] private TextAsset levelSequenceFile;

    [Header("Story: automaticke sekvence podle DEMO/FULL")]
    [Tooltip("Story sekvence pro DEMO v editoru i v buildu.")]
    [SerializeField] private TextAsset demoSequenceFile;

    [Tooltip("Story sekvence pro FULL v editoru i v buildu (RELEASE seznam).")]
    [SerializeField] private TextAsset releaseSequenceFile;

    /// <summary>
    /// CurrentLevelIndex indexes this list. StoryLevelNumberOf returns a position here plus one,
    /// and IsLastLevel compares the index against Count - 1.
    /// </summary>
    [Tooltip("Levely Story modu - v Sequential rezimu SE HRAJI V TOMHLE PORADI, v\nNeverEnding rezimu se z nich nahodne vybira (s opakovanim).")]
    public List<LevelData> levels = new List<LevelData>();

    [Tooltip("Vsechny levely z DEMO i RELEASE sekvence pohromade - jen proto, aby je build urcite zabalil. Needituj rucne, sestav pres pravy klik na komponentu > 'Rebuild Build Level Pool'.")]
    [SerializeField] private List<LevelData> buildLevelPool = new List<LevelData>();

    [Header("Bonus levely (otevira je Teleport portal)")]
    [Tooltip("Vsechny bonus levely. Sestav pres pravy klik na komponentu > 'Rebuild Bonus Levels' a uloz scenu.")]
    public List<LevelData> bonusLevels = new List<LevelData>();

    /// <summary>
    /// Filled on the first IsBonusInStory call and never rebuilt here, so later changes to levels
    /// or bonusLevels are not reflected in it.
    /// </summary>
    private HashSet<int> _storyBonusTypes;
    /// <summary>
    /// Takes precedence over CurrentLevel in ActiveLevel. It is only changed by
    /// SetActiveLevelOverride; StartStory and Deactivate leave it as it is.
    /// </summary>
    private LevelData _activeLevelOverride;
    /// <summary>
    /// The game whose five events are currently attached. Unsubscribe detaches them and nulls this
    /// field, so the handlers are never attached twice to one game.
    /// </summary>
    private NumberMatrixGame _subscribedGame;
    /// <summary>
    /// One replay per run. It is created in StartStory and when an active run restarts, and set to
    /// null once FinalizeAndSaveReplay has saved it.
    /// </summary>
    private ReplayData _currentReplay;
    /// <summary>
    /// The entry most recently appended by HandleNewGameStarted. AddEvent and HandleGameEnded write
    /// into it, and both do nothing while it is null.
    /// </summary>
    private ReplayLevelEntry _currentEntry;
    /// <summary>
    /// Set by StartTestLevel and cleared by StartStory. It lets PrepareGame and PrepareLevelRestart
    /// apply a level while IsActive is false, and the IsActive checks keep the replay handlers idle
    /// during that time.
    /// </summary>
    private bool _testLevelActive;

    /// <summary>
    /// Najde bonus level podle jeho stabilniho GUID (prezije prejmenovani souboru a prestaveni seznamu).
    /// Vraci null, kdyz level s timhle GUID v seznamu bonusLevels neni - ResolveBonusLevel pak pouzije
    /// PickRandomBonusLevel() jako zalohu.
    /// </summary>
    public LevelData FindBonusLevelByGuid(string levelGuid) {
        // A missing GUID or list returns null straight away, which sends ResolveBonusLevel to its
        // random fallback.
        if (string.IsNullOrEmpty(levelGuid) || bonusLevels == null) {
            return null;
        }
        // Null entries are skipped and the first level with a matching GUID wins.
        foreach (LevelData level in bonusLevels) {
            if (level != null && level.guid == levelGuid) {
                return level;
            }
        }
        return null;
    }

    public LevelData PickRandomBonusLevel() {
        if (bonusLevels == null || bonusLevels.Count == 0) {
            return null;
        }

        // Null entries are filtered out first so the random index never lands on one; for example,
        // [A, null, B] becomes [A, B].
        List<LevelData> validLevels = new List<LevelData>();
        foreach (LevelData level in bonusLevels) {
            if (level != null) {
                validLevels.Add(level);
            }
        }
        if (validLevels.Count == 0) {
            return null;
        }
        // The int overload of Random.Range excludes its upper bound, so with two valid levels it
        // returns 0 or 1.
        return validLevels[UnityEngine.Random.Range(0, validLevels.Count)];
    }

    /// <summary>
    /// Vrati cislo Story levelu (1-based) podle jeho jmena,
    /// nebo 0 kdyz levelName neni v levelech Story modu.
    /// </summary>
    public int StoryLevelNumberOf(string levelName) {
        if (string.IsNullOrEmpty(levelName) || levels == null) {
            return 0;
        }
        // The first match wins and is returned 1-based; a name at levels[2] gives 3. Counting from
        // 1 leaves 0 free to mean "not found".
        for (int i = 0; i < levels.Count; i++) {
            if (levels[i] != null && levels[i].levelName == levelName) {
                return i + 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Zjisti, zda se bonus daneho typu muze v Story modu objevit - ve Story levelech
    /// nebo v bonus levelech, do kterych vede Teleport portal. Vysledek se uklada do cache.
    /// </summary>
    public bool IsBonusInStory(int bonusTypeIndex) {
        // The set is built once. Every later call reads the cached set.
        if (_storyBonusTypes == null) {
            _storyBonusTypes = CollectStoryBonusTypes();
        }
        return _storyBonusTypes.Contains(bonusTypeIndex);
    }

    /// <summary>
    /// Posbira vsechny bonus typy ze Story levelu a z bonus levelu dosazitelnych pres Teleport portal.
    /// </summary>
    private HashSet<int> CollectStoryBonusTypes() {
        HashSet<int> found = new HashSet<int>();
        // The ultimate bonus type counts as present even when no level places it.
        found.Add(LevelData.UltimateBonusTypeIndex);

        // teleportTargets holds levels reached through a known GUID. anyTeleportTarget records
        // that some teleport could lead to any bonus level: a GUID that does not resolve, a random
        // pool that contains Teleport, or randomized counts that do.
        List<LevelData> teleportTargets = new List<LevelData>();
        bool anyTeleportTarget = false;

        // The lambda writes into the captured found, teleportTargets and anyTeleportTarget.
        // inBonusLevel selects which random pool applies.
        Action<LevelData, bool> process = (LevelData level, bool inBonusLevel) => {
            if (level == null) {
                return;
            }
            if (level.opponent != null) {
                // Each opponent's ultimate maps to a bonus type, so levels with an opponent add
                // that type as well.
                found.Add(LevelData.BonusTypeForUltimate(level.opponent.ultimateId));
            }
            // Explicitni mrizka - bonus bunky a nahodne bunky
            if (level.useExplicitGrid && level.explicitCells != null) {
                foreach (LevelData.CellDef cell in level.explicitCells) {
                    if (cell == null) {
                        continue;
                    }
                    if (cell.type == LevelData.CellType.Bonus) {
                        found.Add(cell.bonusTypeIndex);
                        if (cell.bonusTypeIndex == LevelData.TeleportBonusTypeIndex) {
                            // A resolvable GUID adds that level as a target. An unresolvable one
                            // falls back to "any level", which matches ResolveBonusLevel picking a
                            // random bonus level at runtime.
                            LevelData target = FindBonusLevelByGuid(cell.bonusLevelGuid);
                            if (target != null) {
                                teleportTargets.Add(target);
                            }
                            else {
                                anyTeleportTarget = true;
                            }
                        }
                    }
                    else if (cell.type == LevelData.CellType.RandomBonus || cell.type == LevelData.CellType.RandomAny) {
                        // A random cell can produce any type in the pool, so all of them are
                        // added.
                        foreach (int poolType in LevelData.RandomBonusPool(inBonusLevel)) {
                            found.Add(poolType);
                            if (poolType == LevelData.TeleportBonusTypeIndex) {
                                anyTeleportTarget = true;
                            }
                        }
                    }
                }
            }
            // Bonusy z nahodne rozmistovaneho poctu
            if (level.randomizeBonusesEachPlay && level.bonusTypeCounts != null) {
                // The list index is the bonus type and the value is its count; counts [0, 2, 0, 1]
                // add types 1 and 3.
                for (int i = 0; i < level.bonusTypeCounts.Count; i++) {
                    if (level.bonusTypeCounts[i] > 0) {
                        found.Add(i);
                        if (i == LevelData.TeleportBonusTypeIndex) {
                            anyTeleportTarget = true;
                        }
                    }
                }
            }
        };

        if (levels != null) {
            // Story levels are processed first, with inBonusLevel false, so their teleport targets
            // are gathered before any target is processed.
            foreach (LevelData level in levels) {
                process(level, false);
            }
        }
        // Teleport bez zname cilove urovne muze vest do kterehokoli bonus levelu
        if (anyTeleportTarget && bonusLevels != null) {
            // This adds every bonus level, including null entries, which process skips.
            teleportTargets.AddRange(bonusLevels);
        }
        HashSet<LevelData> processedTargets = new HashSet<LevelData>();
        // The loop re-reads Count on each pass, so targets appended while processing a bonus level
        // are processed too. processedTargets ensures each level runs once, which also stops
        // cycles such as A to B to A.
        for (int t = 0; t < teleportTargets.Count; t++) {
            if (processedTargets.Add(teleportTargets[t])) {
                process(teleportTargets[t], true);
            }
        }
        return found;
    }

    /// <summary>
    /// Najde bonus level podle GUID, jinak vybere nahodny.
    /// </summary>
    public LevelData ResolveBonusLevel(string levelGuid) {
        // Any level found by GUID is returned. The warning is logged only when a GUID was given
        // but not found; an empty GUID goes silently to the random pick, and the result is null if
        // there are no bonus levels.
        LevelData byGuid = FindBonusLevelByGuid(levelGuid);
        if (byGuid != null) {
            return byGuid;
        }
        if (!string.IsNullOrEmpty(levelGuid)) {
            Debug.LogWarning("[StoryModeManager] Bonus level s GUID '" + levelGuid + "' neni v seznamu 'bonusLevels' - beru nahodny. Spust pravy klik na komponentu > 'Rebuild Bonus Levels' a uloz scenu.");
        }
        return PickRandomBonusLevel();
    }

    /// <summary>
    /// True from StartStory until Deactivate, StartTestLevel or FinalizeAndSaveReplay. Every replay
    /// handler checks it before recording.
    /// </summary>
    public bool IsActive { get; private set; }

    public Mode CurrentMode { get; private set; }

    /// <summary>
    /// Na kterem levelu je aktualni Story beh (0 = prvni level).
    /// </summary>
    public int CurrentLevelIndex { get; private set; } = 0;

    /// <summary>
    /// Level ktery se prave hraje (podle CurrentLevelIndex a CurrentMode).
    /// </summary>
    public LevelData CurrentLevel { get; private set; }

    public bool IsLastLevel {
        get {
            // NeverEnding se nikdy nedokonci (jede dokud hrac neprohraje).
            return CurrentMode == Mode.Sequential && CurrentLevelIndex >= levels.Count - 1;
        }
    }

    /// <summary>
    /// Level, ktery se aktualne hraje: docasny override (bonus level) ma prednost,
    /// jinak normalni CurrentLevel.
    /// </summary>
    public LevelData ActiveLevel => _activeLevelOverride != null ? _activeLevelOverride : CurrentLevel;

    /// <summary>
    /// Passing null makes ActiveLevel fall back to CurrentLevel. The override changes only the
    /// level and opponent names stored in replay entries; every ApplyTo call uses CurrentLevel.
    /// </summary>
    public void SetActiveLevelOverride(LevelData level) {
        _activeLevelOverride = level;
    }

    /// <summary>
    /// Spusti jeden testovaci level mimo Story beh.
    /// </summary>
    public void StartTestLevel(LevelData level) {
        // With IsActive false the replay handlers stay idle. Detaching from the previous game lets
        // the next PrepareGame attach cleanly; _currentReplay is left untouched.
        IsActive = false;
        Unsubscribe();
        CurrentMode = Mode.Sequential;
        CurrentLevelIndex = 0;
        CurrentLevel = level;
        _testLevelActive = true;
    }

    public bool IsTestLevelActive => _testLevelActive;

    public void StartStory(Mode mode) {
        _testLevelActive = false;
        IsActive = true;
        // CurrentMode must be set before NewReplay, which reads it to name the mode.
        CurrentMode = mode;
        NumberMatrixGame.ResetRunningTotalScore();

        int startIndex = 0;
        if (mode == Mode.Sequential && PersistenceManager.Instance != null) {
            // A saved index of 7 with 5 levels clamps to 4, and a negative one to 0. With no
            // levels the range is 0 to 0 and PickLevelForIndex returns null.
            startIndex = Mathf.Clamp(PersistenceManager.Instance.LoadStoryProgress(), 0, Mathf.Max(0, levels.Count - 1));
        }
        CurrentLevelIndex = startIndex;
        CurrentLevel = PickLevelForIndex(startIndex);
        // Any unsaved replay from a previous run is discarded here.
        _currentReplay = NewReplay();
    }

    private ReplayData NewReplay() {
        return new ReplayData {
            formatVersion = ReplayData.CurrentFormatVersion,
            gameVersion = Application.version,
            recordedAtIso = DateTime.Now.ToString("o"),
            modeName = CurrentMode == Mode.Sequential ? "Story" : "Never Ending Story"
        };
    }

    /// <summary>
    /// Najde CpuOpponent asset napric vsemi levely (pouzito pri prehravani replaye).
    /// </summary>
    public CpuOpponent FindOpponentByName(string opponentName) {
        if (string.IsNullOrEmpty(opponentName)) return null;
        // Story levels are searched before bonus levels, and the first opponent whose asset name
        // matches wins.
        CpuOpponent found = FindOpponentIn(levels, opponentName);
        if (found != null) return found;
        return FindOpponentIn(bonusLevels, opponentName);
    }

    private static CpuOpponent FindOpponentIn(List<LevelData> list, string opponentName) {
        if (list == null) return null;
        foreach (LevelData level in list) {
            CpuOpponent opponent = level != null ? level.opponent : null;
            if (opponent != null && opponent.name == opponentName) return opponent;
        }
        return null;
    }

    /// <summary>Najde LevelData asset podle jeho jmena (pouzito pri prehravani replaye).</summary>
    public LevelData FindLevelByName(string levelName) {
        if (string.IsNullOrEmpty(levelName)) return null;
        LevelData found = FindLevelIn(levels, levelName);
        if (found != null) return found;
        return FindLevelIn(bonusLevels, levelName);
    }

    private static LevelData FindLevelIn(List<LevelData> list, string levelName) {
        if (list == null) return null;
        foreach (LevelData level in list) {
            if (level != null && level.levelName == levelName) return level;
        }
        return null;
    }

    private LevelData PickLevelForIndex(int index) {
        if (levels.Count == 0) {
            return null;
        }
        // NeverEnding ignores the index and may repeat levels.
        if (CurrentMode == Mode.NeverEnding) {
            return levels[UnityEngine.Random.Range(0, levels.Count)];
        }

        // In Sequential mode, an index past the end yields null, and the callers then skip
        // ApplyTo.
        if (index >= levels.Count) {
            return null;
        }
        return levels[index];
    }

    /// <summary>
    /// Ukonci Story beh.
    /// </summary>
    public void Deactivate() {
        // The pending replay is kept and not saved; the next StartStory overwrites it.
        IsActive = false;
        Unsubscribe();
    }

    /// <summary>
    /// Nastavi hru podle CurrentLevel. Pokud neni zadny Story
    /// level, necha nastaveni sceny.
    /// </summary>
    public void PrepareGame(NumberMatrixGame game) {
        // Detaching first means preparing the same game twice cannot double the handlers.
        // replayMode is cleared even when the method returns early.
        Unsubscribe();
        game.replayMode = false;

        if (!IsActive && !_testLevelActive) {
            // Outside a Story run or test level the game keeps its scene setup and sends no events
            // here.
            return;
        }
        if (CurrentLevel == null) {
            return;
        }

        CurrentLevel.ApplyTo(game);

        _subscribedGame = game;
        // A test level subscribes too, but each handler's IsActive check makes it do nothing.
        _subscribedGame.OnGameEnded += HandleGameEnded;
        _subscribedGame.OnNewGameStarted += HandleNewGameStarted;
        _subscribedGame.OnTurnCompleted += HandleTurnCompleted;
        _subscribedGame.OnUltimateTurnCompleted += HandleUltimateTurnCompleted;
        _subscribedGame.OnGameOverCleanup += HandleGameOverCleanup;
    }

    private void Unsubscribe() {
        if (_subscribedGame != null) {
            _subscribedGame.OnGameEnded -= HandleGameEnded;
            _subscribedGame.OnNewGameStarted -= HandleNewGameStarted;
            _subscribedGame.OnTurnCompleted -= HandleTurnCompleted;
            _subscribedGame.OnUltimateTurnCompleted -= HandleUltimateTurnCompleted;
            _subscribedGame.OnGameOverCleanup -= HandleGameOverCleanup;
            _subscribedGame = null;
        }
    }

    /// <summary>
    /// Volano pri startu kazde hry (novy level nebo opakovani) - zalozi novy zaznam replaye.
    /// </summary>
    private void HandleNewGameStarted() {
        // ActiveLevel is used so that an entry recorded during a bonus-level override carries that
        // level's name and opponent.
        LevelData level = ActiveLevel;
        if (!IsActive || _subscribedGame == null || level == null) {
            return;
        }

        // Outside a bonus excursion the entry is Level; inside one, bonusLevelMode picks
        // BonusExcursion, otherwise LevelContinuation.
        bool inBonusExcursion = _subscribedGame.bonusExcursionActive;
        _currentEntry = new ReplayLevelEntry {
            segment = !inBonusExcursion
                ? ReplaySegment.Level
                : _subscribedGame.bonusLevelMode ? ReplaySegment.BonusExcursion : ReplaySegment.LevelContinuation,
            levelName = level.levelName,
            opponentName = level.opponent != null ? level.opponent.name : "",
            rows = _subscribedGame.rows,
            columns = _subscribedGame.columns,
            minValue = _subscribedGame.minValue,
            maxValue = _subscribedGame.maxValue,
            difficulty = _subscribedGame.difficulty.ToString(),
            startRow = _subscribedGame.StartRow,
            startColumn = _subscribedGame.StartColumn,
            startIsPlayer = _subscribedGame.StartIsPlayer,
            startPlayerHorizontal = _subscribedGame.StartPlayerHorizontal,
            shuffleSeed = _subscribedGame.ShuffleSeed,
            playerHasUltimate = _subscribedGame.PlayerHasUltimate
        };

        // The board is stored row-major in three parallel lists of length rows*columns. On a 3x4
        // board, cell (1,2) is at index 1*4+2 = 6.
        for (int r = 0; r < _subscribedGame.rows; r++) {
            for (int c = 0; c < _subscribedGame.columns; c++) {
                _currentEntry.boardValues.Add(_subscribedGame.GetCellValue(r, c));
                _currentEntry.boardBonusTypes.Add(_subscribedGame.GetBonusType(r, c));
                _currentEntry.boardPreTaken.Add(_subscribedGame.IsCellTaken(r, c));
            }
        }

        // The entry is appended at game start, so a game that never ends is still in the replay.
        _currentReplay.levelEntries.Add(_currentEntry);
    }

    public void PrepareLevelRestart(NumberMatrixGame game) {
        // Restarting an active run starts a new replay and resets the running total, discarding
        // earlier entries. Outside a run, only the last entry is removed.
        if (IsActive) {
            NumberMatrixGame.ResetRunningTotalScore();
            _currentReplay = NewReplay();
        }
        else if (_currentReplay != null && _currentEntry != null) {
            _currentReplay.levelEntries.Remove(_currentEntry);
        }
        // With no entry, AddEvent ignores moves until HandleNewGameStarted creates the next one.
        _currentEntry = null;

        bool hasStory = (IsActive || _testLevelActive)
            && CurrentLevel != null;
        if (hasStory && game != null) {
            CurrentLevel.ApplyTo(game);
        }
    }

    private void HandleTurnCompleted(int row, int column, bool byPlayer) {
        AddEvent(ReplayEvent.TypeTakeCell, byPlayer, row, column);
    }

    private void HandleUltimateTurnCompleted(bool byPlayer) {
        AddEvent(ReplayEvent.TypeUseUltimate, byPlayer, 0, 0);
    }

    /// <summary>
    /// Scores are read from the game at the moment of the move, so each event stores the totals
    /// after it. Events arriving with no entry or game are dropped.
    /// </summary>
    private void AddEvent(int type, bool byPlayer, int row, int column) {
        if (_currentEntry == null || _subscribedGame == null) {
            return;
        }

        _currentEntry.events.Add(new ReplayEvent {
            type = type,
            byPlayer = byPlayer,
            row = row,
            column = column,
            playerScoreAfter = _subscribedGame.PlayerScore,
            cpuScoreAfter = _subscribedGame.CpuScore
        });
    }

    /// <summary>
    /// This handler only records the result. HandleGameOverCleanup later makes the decision from
    /// these stored scores.
    /// </summary>
    private void HandleGameEnded(bool playerWon) {
        if (!IsActive) {
            return;
        }
        if (_currentEntry != null && _subscribedGame != null) {
            _currentEntry.finalPlayerScore = _subscribedGame.PlayerScore;
            _currentEntry.finalCpuScore = _subscribedGame.CpuScore;
            _currentEntry.playerWon = playerWon;
        }
    }

    private void HandleGameOverCleanup(bool isTestLevel) {
        if (!IsActive || _currentEntry == null) {
            return;
        }

        // A 12:12 result repeats the same index. A win that is not on the last level advances. A
        // loss, or a win on the last level, ends the run.
        bool isDraw = _currentEntry.finalPlayerScore == _currentEntry.finalCpuScore;
        bool playerWon = _currentEntry.playerWon;

        if (isDraw) {
            Debug.Log($"[StoryModeManager] Remiza - opakuje se stejny level {CurrentLevelIndex + 1}");
            // Injected board and start are used up by each game, so the level is applied again.
            if (CurrentLevel != null && _subscribedGame != null) {
                // Re-applying the same level prepares the repeated game.
                CurrentLevel.ApplyTo(_subscribedGame);
            }
            return;
        }
        if (playerWon && !IsLastLevel) {
            CurrentLevelIndex++;
            // The index is incremented before the pick; in NeverEnding mode the pick is a random
            // level.
            CurrentLevel = PickLevelForIndex(CurrentLevelIndex);
            Debug.Log($"[StoryModeManager] Postup na level {CurrentLevelIndex + 1}" + $"{(CurrentMode != Mode.Sequential ? " (Never Ending)" : $"/{levels.Count}")}");
            if (CurrentLevel != null && _subscribedGame != null) {
                CurrentLevel.ApplyTo(_subscribedGame);
            }
            if (CurrentMode == Mode.Sequential && PersistenceManager.Instance != null) {
                // The saved index is the next level to play, so StartStory resumes there after a
                // restart of the application.
                PersistenceManager.Instance.SaveStoryProgress(CurrentLevelIndex);
            }
        }
        else {
            // completedAll is true only for a win on the last Sequential level. Since IsLastLevel
            // is never true in NeverEnding, that mode ends only on a loss.
            FinalizeAndSaveReplay(playerWon && IsLastLevel);
        }
    }

    private void FinalizeAndSaveReplay(bool completedAll) {
        if (_currentReplay == null) {
            return;
        }
        _currentReplay.completedAllLevels = completedAll;

        // The run total is the sum of TotalContribution over all entries, including repeated and
        // bonus games.
        int total = 0;
        foreach (ReplayLevelEntry entry in _currentReplay.levelEntries) {
            total += entry.TotalContribution();
        }
        _currentReplay.finalTotalScore = total;

        // The levels-reached number is CurrentLevelIndex + 1; a loss at index 2 reports 3.
        GameStats.StoryRunEnded(CurrentMode == Mode.NeverEnding ? "never_ending" : "story", completedAll, CurrentLevelIndex + 1, total);
        LastRunReplayFileName = ReplayManager.Instance.SaveReplay(_currentReplay);
        // The run state is cleared and the handlers detached, so later events from the game are
        // ignored.
        _currentReplay = null;
        _currentEntry = null;
        IsActive = false;
        Unsubscribe();

        // The flag stays true until ClearJustEndedStoryRun is called.
        JustEndedStoryRun = true;
        LastRunTotalScore = total;
        LastRunCompletedAll = completedAll;
        // A completed run counts as the full game only outside the demo version.
        LastRunCompletedFullGame = completedAll && !MelvaRex.Init.IsDemoVersion;
        // The ++ runs inside the message, so LastRunId goes up by one per finalized run, and the
        // first run gets 1.
        DebugUtils.Log($"[StoryModeManager] Story beh dokoncen: soucet={total} completedAll={completedAll} (beh c. {++LastRunId})");

        // Oznam konec behu vsem posluchacum - chyba jednoho nezastavi ostatni
        System.Action<int, bool>broadcast = OnStoryRunEnded;
        if (broadcast != null) {
            foreach (System.Action<int, bool> listener in broadcast.GetInvocationList()) {
                try {
                    listener(total, completedAll);
                }
                catch (System.Exception e) {
                    Debug.LogError($"[StoryModeManager] Posluchac OnStoryRunEnded selhal: {e}");
                }
            }
        }
    }

    public bool JustEndedStoryRun { get; private set; }

    public int LastRunTotalScore { get; private set; }

    public bool LastRunCompletedAll { get; private set; }

    public bool LastRunCompletedFullGame { get; private set; }

    public string LastRunReplayFileName { get; private set; }

    public int LastRunId { get; private set; }

    public void ClearJustEndedStoryRun() {
        JustEndedStoryRun = false;
    }

    /// <summary>
    /// The arguments are the run's total score and whether all levels were completed.
    /// </summary>
    public event System.Action<int, bool> OnStoryRunEnded;
}
