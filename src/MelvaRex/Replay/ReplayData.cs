/*
 * Serializable records for a recorded run: each ReplayLevelEntry stores one level's board setup,
 * its timeline of events and moves, and its final scores, and ReplayData gathers the entries with
 * run-wide metadata. The helpers score and number the entries by their segment, so any entry that
 * is not a Level segment adds nothing to the totals or the level numbering.
 */
using System;
using System.Collections.Generic;

namespace MelvaRex.Replay
{
    [Serializable]
    public class ReplayMove
    {
        public int row;
        public int column;
    }

    [Serializable]
    public class ReplayEvent
    {
        /// <summary>
        /// Values stored in the type field; IsUltimate compares against TypeUseUltimate.
        /// </summary>
        public const int TypeTakeCell = 0;
        public const int TypeUseUltimate = 1;

        public int type;
        public bool byPlayer;
        public int row;
        public int column;
        public int playerScoreAfter;
        public int cpuScoreAfter;

        public bool IsUltimate => type == TypeUseUltimate;
    }

    [Serializable]
    public class ReplayLevelEntry
    {
        public ReplaySegment segment;

        public string levelName;
        public string opponentName;

        public int rows;
        public int columns;
        public int minValue;
        public int maxValue;
        public string difficulty;

        public int startRow;
        public int startColumn;
        public bool startIsPlayer;
        public bool startPlayerHorizontal;
        public int shuffleSeed;
        public bool playerHasUltimate;

        public List<int> boardValues = new List<int>();
        public List<int> boardBonusTypes = new List<int>();
        public List<bool> boardPreTaken = new List<bool>();

        public List<ReplayEvent> events = new List<ReplayEvent>();
        public List<ReplayMove> moves = new List<ReplayMove>();

        public int finalPlayerScore;
        public int finalCpuScore;
        public bool playerWon;

        /// <summary>
        /// Returns the level's share of the run score: the winning margin times a difficulty
        /// multiplier. Bonus excursions, losses and non-positive margins give 0. Example: scores 30
        /// vs 18 with a difficulty string that parses to an enum value of 3 gives 12 * 3 = 36.
        /// </summary>
        public int TotalContribution()
        {
            if (segment == ReplaySegment.BonusExcursion)
            {
                return 0;
            }

            int diff = finalPlayerScore - finalCpuScore;
            if (!playerWon || diff <= 0)
            {
                return 0;
            }

            int multiplier = 1;
            // If the string does not parse, the multiplier stays 1. Enum values below 1 are raised
            // to 1, so a win always counts at least its margin.
            if (Enum.TryParse(difficulty, out NumberMatrixGame.Difficulty diffEnum))
            {
                multiplier = Math.Max(1, (int)diffEnum);
            }
            return diff * multiplier;
        }
    }

    [Serializable]
    public class ReplayData
    {
        public const int CurrentFormatVersion = 2;

        public List<ReplayLevelEntry> levelEntries = new List<ReplayLevelEntry>();

        public int formatVersion;
        public string gameVersion;
        public string recordedAtIso;
        public string modeName;
        public int finalTotalScore;
        public bool completedAllLevels;

        /// <summary>
        /// Null entries and any entry that is not a Level segment are skipped.
        /// </summary>
        public int CountedLevelCount()
        {
            if (levelEntries == null)
            {
                return 0;
            }
            int count = 0;
            foreach (ReplayLevelEntry e in levelEntries)
            {
                if (e != null && e.segment == ReplaySegment.Level)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts Level entries from index 0 through entryIndex inclusive. For [Level,
        /// BonusExcursion, Level], index 1 gives 1 and index 2 gives 2. A non-Level entry reports
        /// the number of the level before it, and a negative index or no earlier level still gives
        /// 1.
        /// </summary>
        public int CountedLevelNumberAt(int entryIndex)
        {
            if (levelEntries == null)
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < levelEntries.Count && i <= entryIndex; i++)
            {
                ReplayLevelEntry e = levelEntries[i];
                if (e != null && e.segment == ReplaySegment.Level)
                {
                    n++;
                }
            }
            return Math.Max(1, n);
        }

        /// <summary>
        /// A record whose formatVersion is below 2, including one left at the default 0, is
        /// reported as not playable.
        /// </summary>
        public bool CanBePlayed => formatVersion >= CurrentFormatVersion;
    }
}
