/*
 * Plays a recorded run back through a NumberMatrixGame, one level entry at a time. PlayReplay
 * makes this object the game's ReplayDriver and turns on replay mode. It then prepares entry 0 and
 * starts the game. PrepareLevel pushes the entry's size, board, start, shuffle seed and starting
 * scores into the game and rewinds the event cursor. TryGetNextAction then hands out that entry's
 * recorded moves in order, and PrepareNextLevel moves on to the next entry. Pause and speed live
 * in the shared GameClock, which StopReplay puts back to speed 1 and unpaused. Listeners follow
 * progress through OnStateChanged and the callback fields.
 */
using System;
using UnityEngine;

namespace MelvaRex.Replay
{
    /// <summary>
    /// Prehravac zaznamu: pousti ReplayData do NumberMatrixGame level po levelu. Kazdemu levelu
    /// vstrikne zaznamenanou desku a start a pak hre rozdava zaznamenane tahy (IReplayDriver).
    /// Pauza a rychlost jdou pres GameClock; HUD (ReplayHud) jen zrcadli stav pres OnStateChanged.
    /// </summary>
    public class ReplayPlayer : MonoBehaviour, IReplayDriver
    {
        /// <summary>
        /// Null whenever no replay is playing; HasNextLevel and JumpToCountedLevel read it only
        /// after checking IsPlaying.
        /// </summary>
        private ReplayData _replay;
        private NumberMatrixGame _game;
        /// <summary>
        /// -1 means no entry is prepared; CurrentEntry then yields null.
        /// </summary>
        private int _levelIndex = -1;
        /// <summary>
        /// Cursor into the current entry's events; PrepareLevel resets it to 0 and TryGetNextAction
        /// advances it.
        /// </summary>
        private int _eventIndex;
        /// <summary>
        /// Local mirror of the GameClock pause, flipped only by TogglePause; IsPaused also needs
        /// IsPlaying, so a leftover flag is never reported.
        /// </summary>
        private bool _paused;

        public bool IsPlaying { get; private set; }
        public bool IsPaused => IsPlaying && _paused;

        public float Speed
        {
            get => GameClock.Speed;
            set
            {
                // Writes the global clock, which clamps negatives to 0, so this speeds up
                // everything timed by GameClock, not just the replay.
                GameClock.Speed = value;
                OnStateChanged?.Invoke();
            }
        }

        /// <summary>Index prehravaneho zaznamu v levelEntries (i bonusove a navazujici useky).</summary>
        public int CurrentLevelIndex => IsPlaying ? _levelIndex : -1;

        /// <summary>Pocet "opravdovych" levelu zaznamu (bez bonusu a pokracovani).</summary>
        public int DisplayLevelCount => _replay != null ? _replay.CountedLevelCount() : 0;
        public int DisplayLevelNumber => _replay != null ? _replay.CountedLevelNumberAt(_levelIndex) : 0;

        /// <summary>Cislo Story levelu prehravaneho zaznamu (0 = neni to Story level).</summary>
        public int StoryLevelNumber
        {
            get
            {
                ReplayLevelEntry entry = CurrentEntry;
                StoryModeManager story = StoryModeManager.Instance;
                // 0 also when there is no current entry or no StoryModeManager.
                return entry != null && story != null ? story.StoryLevelNumberOf(entry.levelName) : 0;
            }
        }

        public event Action OnStateChanged;
        /// <summary>
        /// Plain delegate fields: assigning one replaces any earlier handler, unlike
        /// OnStateChanged.
        /// </summary>
        public Action OnBeforeLevelJump;
        public Action<ReplayLevelEntry> OnLevelStarted;
        public Action OnReplayFinished;

        private ReplayLevelEntry CurrentEntry =>
            _replay != null && _replay.levelEntries != null && _levelIndex >= 0 && _levelIndex < _replay.levelEntries.Count
                ? _replay.levelEntries[_levelIndex]
                : null;

        public void PlayReplay(ReplayData replay, NumberMatrixGame game)
        {
            // Invalid input reports finished right away and leaves all state untouched.
            if (replay == null || game == null || replay.levelEntries == null || replay.levelEntries.Count == 0)
            {
                OnReplayFinished?.Invoke();
                return;
            }
            _replay = replay;
            _game = game;
            _paused = false;
            IsPlaying = true;
            // The driver must be set, and entry 0 prepared, before NewGame so the first level
            // starts on the injected board.
            game.replayMode = true;
            game.ReplayDriver = this;
            NumberMatrixGame.ResetRunningTotalScore();
            PrepareLevel(0);
            game.NewGame();
        }

        public void StopReplay(NumberMatrixGame game)
        {
            // Detaches only if the game still points at this player, so another driver is not
            // cleared.
            if (game != null && ReferenceEquals(game.ReplayDriver, this))
            {
                game.replayMode = false;
                game.ReplayDriver = null;
            }
            bool wasPlaying = IsPlaying;
            IsPlaying = false;
            _paused = false;
            _replay = null;
            _game = null;
            _levelIndex = -1;
            // Runs even when nothing was playing, so any stop leaves the clock at normal speed and
            // unpaused.
            GameClock.Speed = 1f;
            GameClock.SetPaused(false);
            // Repeated stops stay silent; only a real stop raises the event.
            if (wasPlaying)
            {
                OnStateChanged?.Invoke();
            }
        }

        /// <summary>Pauza zaznamu = pauza herniho casu (GameScreen ji pri zavreni pauzoveho menu drzi).</summary>
        public void TogglePause()
        {
            if (!IsPlaying)
            {
                return;
            }
            _paused = !_paused;
            GameClock.SetPaused(_paused);
            OnStateChanged?.Invoke();
        }

        public void FirstLevel() => JumpToCountedLevel(1);
        /// <summary>
        /// Out-of-range numbers are ignored by JumpToCountedLevel, so Previous on the first level
        /// and Next on the last do nothing.
        /// </summary>
        public void PreviousLevel() => JumpToCountedLevel(DisplayLevelNumber - 1);
        public void NextLevel() => JumpToCountedLevel(DisplayLevelNumber + 1);
        public void LastLevel() => JumpToCountedLevel(DisplayLevelCount);

        public bool TryGetNextAction(out bool isUltimate, out int row, out int column)
        {
            isUltimate = false;
            row = 0;
            column = 0;
            ReplayLevelEntry entry = CurrentEntry;
            if (!IsPlaying || entry == null || entry.events == null || _eventIndex >= entry.events.Count)
            {
                return false;
            }
            // Post-increment consumes the event; once the list is used up, further calls return
            // false.
            ReplayEvent next = entry.events[_eventIndex++];
            isUltimate = next.IsUltimate;
            row = next.row;
            column = next.column;
            return true;
        }

        /// <summary>
        /// The IsPlaying check comes first and short-circuits, so the null _replay after a stop is
        /// never read.
        /// </summary>
        public bool HasNextLevel => IsPlaying && _levelIndex + 1 < _replay.levelEntries.Count;

        public void PrepareNextLevel()
        {
            if (HasNextLevel)
            {
                PrepareLevel(_levelIndex + 1);
            }
        }

        public void NotifyReplayFinished()
        {
            // Stops first, so OnReplayFinished listeners already see IsPlaying false.
            StopReplay(_game);
            OnReplayFinished?.Invoke();
        }

        /// <summary>Skok na n-ty zapocitany level (1..DisplayLevelCount); mimo rozsah nic.</summary>
        private void JumpToCountedLevel(int number)
        {
            if (!IsPlaying || number < 1 || number > DisplayLevelCount)
            {
                return;
            }
            int target = 0;
            // Finds the entry index of the nth Level segment, skipping bonus and continuation
            // entries. Example: for [Level, BonusExcursion, LevelContinuation, Level], number 2
            // gives target 3.
            for (int counted = 0; target < _replay.levelEntries.Count; target++)
            {
                ReplayLevelEntry e = _replay.levelEntries[target];
                if (e != null && e.segment == ReplaySegment.Level && ++counted == number)
                {
                    break;
                }
            }

            OnBeforeLevelJump?.Invoke();
            // Any running level presentation is cancelled before the board is replaced.
            _game.CancelLevelPresentation();
            // Soucet behu, jak by ho hra mela na zacatku ciloveho levelu.
            int total = 0;
            // Every earlier entry counts, including bonus and continuation ones. Example:
            // contributions 120, 40 and 60 mean target 3 starts at 220.
            for (int i = 0; i < target; i++)
            {
                total += _replay.levelEntries[i].TotalContribution();
            }
            NumberMatrixGame.SetRunningTotalScore(total);
            PrepareLevel(target);
            _game.NewGame();
        }

        /// <summary>
        /// Nastavi hru na zaznamenany level: rozmery, obtiznost, desku, start a seed michani.
        /// Bonus zacina hrac od nuly; pokracovani levelu po bonusu bere skore pred teleportem
        /// plus body z bonusu.
        /// </summary>
        private void PrepareLevel(int index)
        {
            _levelIndex = index;
            _eventIndex = 0;
            ReplayLevelEntry entry = _replay.levelEntries[index];
            bool bonus = entry.segment == ReplaySegment.BonusExcursion;

            _game.rows = entry.rows;
            _game.columns = entry.columns;
            _game.minValue = entry.minValue;
            _game.maxValue = entry.maxValue;
            // An unparsable difficulty string keeps the game's current difficulty.
            if (Enum.TryParse(entry.difficulty, out NumberMatrixGame.Difficulty difficulty))
            {
                _game.difficulty = difficulty;
            }
            _game.bonusLevelMode = bonus;
            _game.SetReplayPlayerHasUltimate(entry.playerHasUltimate);
            // A bonus excursion always starts as the player, whatever startIsPlayer says.
            _game.InjectBoardAndStart(ToGrid(entry.boardValues, entry), ToGrid(entry.boardBonusTypes, entry), ToGrid(entry.boardPreTaken, entry),
                entry.startRow, entry.startColumn, bonus || entry.startIsPlayer, entry.startPlayerHorizontal);
            // Zaznamenany start je presne ten, na kterem hra zacala (po navratu z bonusu i na sebrane bunce).
            _game.AllowInjectedStartOnTakenCell();
            _game.SetShuffleSeed(entry.shuffleSeed);

            // A continuation expects the pre-teleport level at index-2 and the bonus at index-1.
            // The player resumes with both final player scores added, for example 300 + 80 = 380.
            // The CPU keeps its pre-teleport score. Entries without events count as 0.
            if (index >= 2 && entry.segment == ReplaySegment.LevelContinuation)
            {
                ReplayEvent beforeTeleport = LastEvent(_replay.levelEntries[index - 2]);
                ReplayEvent bonusEnd = LastEvent(_replay.levelEntries[index - 1]);
                _game.InjectStartScores(
                    (beforeTeleport != null ? beforeTeleport.playerScoreAfter : 0) + (bonusEnd != null ? bonusEnd.playerScoreAfter : 0),
                    beforeTeleport != null ? beforeTeleport.cpuScoreAfter : 0);
            }
            else if (bonus && index >= 1)
            {
                ReplayEvent beforeTeleport = LastEvent(_replay.levelEntries[index - 1]);
                // The bonus itself starts from zero; the earlier player score is only passed as a
                // display offset.
                _game.InjectBonusScoreDisplayOffset(beforeTeleport != null ? beforeTeleport.playerScoreAfter : 0);
            }

            // Raised only after the game is fully set up, so handlers see the new level.
            OnLevelStarted?.Invoke(entry);
            OnStateChanged?.Invoke();
        }

        private static ReplayEvent LastEvent(ReplayLevelEntry entry) =>
            entry != null && entry.events != null && entry.events.Count > 0 ? entry.events[entry.events.Count - 1] : null;

        /// <summary>Zaznam uklada desku po radcich (rows * columns hodnot).</summary>
        private static T[,] ToGrid<T>(System.Collections.Generic.List<T> cells, ReplayLevelEntry entry)
        {
            // A list that is too short gives null; extra cells beyond rows * columns are ignored.
            if (cells == null || cells.Count < entry.rows * entry.columns)
            {
                return null;
            }
            T[,] grid = new T[entry.rows, entry.columns];
            for (int r = 0; r < entry.rows; r++)
            {
                for (int c = 0; c < entry.columns; c++)
                {
                    // Row-major layout: with 5 columns, cell (2, 3) comes from index 2 * 5 + 3 =
                    // 13.
                    grid[r, c] = cells[r * entry.columns + c];
                }
            }
            return grid;
        }
    }
}
