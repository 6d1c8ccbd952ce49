/*
 * Defines one level as a Unity asset and, through ApplyTo, copies its board size, value range, CPU
 * settings and start rules onto a NumberMatrixGame. When the asset holds a hand-made board whose
 * cell count matches rows times columns, ApplyTo also builds per-play grids. It resolves random
 * cells, can re-roll numbers, and can scatter bonus types over number cells. Then it hands value,
 * empty, bonus and teleport-target arrays to the game. The static helpers map bonus type indexes,
 * which follow the order of BonusTypeNames, to pools, categories and matrix-effect keys.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "Level", menuName = "Number Matrix/Level Data")]
public class LevelData : ScriptableObject
{
    [Header("Identita")]
    [Tooltip("Unikatni identifikator - generuje se sam pri prvnim ulozeni, needituj rucne.")]
    public string guid;
    [Tooltip("Zapnute = vestaveny level (Story mod atd.), viditelny/editovatelny JEN v Unity editoru. Vypnute = vlastni level hrace - viditelny i mimo editor a sdilitelny.")]
    public bool isInternal = true;
    [Tooltip("Zapnute = BONUS LEVEL. Nehraje se ze Story sekvence, ale otevre ho Teleport portal z jineho levelu. Nema soupere, konci vyhrou po prvnim tahu hrace, misto LET'S PLAY prileti BONUS.")]
    public bool isBonusLevel;

    [Header("Popis")]
    public string levelName = "Level 1";

    [TextArea]
    public string introText;

    [Header("Board")]
    [Min(2)] public int rows = 7;
    [Min(2)] public int columns = 9;
    /// <summary>
    /// Both bounds are inclusive, because every roll here uses Random.Range(minValue, maxValue +
    /// 1), where the integer upper bound is exclusive.
    /// </summary>
    public int minValue = -12;
    public int maxValue = 12;

    [Header("Rucne navrzena deska (Level Editor)")]
    public bool useExplicitGrid;

    [Tooltip("Radek po radku (row-major), delka MUSI byt rows*columns. Needituj rucne - pouzij Level Editor.")]
    public List<CellDef> explicitCells = new List<CellDef>();

    [Header("Nahodnost PRED KAZDYM hranim")]
    [Tooltip("Kdyz zapnute, cisla na desce se PRED KAZDOU hrou znovu nahodne vygeneruji z min/max rozsahu.")]
    public bool randomizeNumbersEachPlay;
    [Tooltip("Kdyz zapnute, bonus bunky se PRED KAZDOU hrou znovu nahodne rozmisti podle poctu u kazdeho typu (viz bonusTypeCounts).")]
    public bool randomizeBonusesEachPlay;
    [Tooltip("Kolik kusu KAZDEHO bonusoveho typu (viz BonusTypeNames, stejne poradi) se ma pri kazde hre nahodne umistit na desku (0-99, 0 = zadny). Pouziva se jen kdyz je randomizeBonusesEachPlay zapnute.")]
    public List<int> bonusTypeCounts = new List<int>();
    [Range(0f, 1f)]
    public float basketEmptyChance;
    [Range(0f, 1f)]
    public float basketMalusChance;

    [System.Serializable]
    public class CellDef
    {
        public CellType type;
        public int value;
        [Tooltip("Index do BonusTypeNames - pouzije se jen kdyz type == Bonus.")]
        public int bonusTypeIndex;
        [Tooltip("JEN pro Teleport bonus: GUID bonus levelu, ktery tenhle portal otevre. Prazdne = vybere se nahodne z dostupnych bonus levelu.")]
        public string bonusLevelGuid;
    }

    public enum CellType { Number, Empty, Bonus, Malus, RandomNumber, RandomBonus, RandomAny }

    public static bool IsRandomCell(CellType type)
        => type == CellType.RandomNumber || type == CellType.RandomBonus || type == CellType.RandomAny;

    /// Seznam typu bonusu pro nahodne bunky. Teleport se v bonus levelu vypousti.
    public static List<int> RandomBonusPool(bool inBonusLevel)
    {
        // Nine types go in the pool; Double and Freeze (indexes 0 and 1) are left out. Teleport is
        // added only outside a bonus level, so the pool has 10 entries in a normal level and 9 in
        // a bonus level.
        var p = new List<int> { UltimateBonusTypeIndex, BombBonusTypeIndex, DiamondBonusTypeIndex, TntBonusTypeIndex, SwapBonusTypeIndex, LightningBonusTypeIndex, FinishBonusTypeIndex, ConvertBonusTypeIndex, PawBonusTypeIndex };
        if (!inBonusLevel) p.Add(TeleportBonusTypeIndex);
        return p;
    }

    /// <summary>
    /// Only the ability id "kitty_paws" maps to the Kitty Paws bonus; any other id, null included,
    /// gives Baby Rage.
    /// </summary>
    public static int BonusTypeForUltimate(string abilityId)
        => abilityId == "kitty_paws" ? PawBonusTypeIndex : UltimateBonusTypeIndex;

    // Indexy v BonusTypeNames (kanonicke poradi).
    public const int SwapBonusTypeIndex = 2;   // "Swap" - matrix efekt
    public const int LightningBonusTypeIndex = 8; // "Lightning" - matrix efekt
    public const int FinishBonusTypeIndex = 9; // "Finish" - matrix efekt
    public const int ConvertBonusTypeIndex = 10; // "Convert" - matrix efekt
    public const int PawBonusTypeIndex = 11;   // "Kitty Paws" - matrix efekt
    public const int UltimateBonusTypeIndex = 3;  // "Baby Rage"
    public const int BombBonusTypeIndex = 4;   // "Bomb"
    public const int DiamondBonusTypeIndex = 5;  // "Diamond"
    public const int TntBonusTypeIndex = 6;  // "TNT"
    public const int TeleportBonusTypeIndex = 7;  // "Teleport" - otevre bonus level

    public static bool IsExplosive(int bonusTypeIndex)
        => bonusTypeIndex == BombBonusTypeIndex || bonusTypeIndex == TntBonusTypeIndex;

    /// <summary>
    /// Accepts exactly the five types that MatrixEffectKey maps to a non-null key.
    /// </summary>
    public static bool IsMatrixEffectBonus(int type)
        => type == SwapBonusTypeIndex || type == LightningBonusTypeIndex
        || type == FinishBonusTypeIndex || type == ConvertBonusTypeIndex
        || type == PawBonusTypeIndex;

    /// MatrixEffect klic pro typ ("swap"/"convert"/"finish"/"paws"/"lightning"); jine typy null.
    public static string MatrixEffectKey(int type)
    {
        switch (type)
        {
            case PawBonusTypeIndex:        return "paws";
            case ConvertBonusTypeIndex:    return "convert";
            case FinishBonusTypeIndex:     return "finish";
            case LightningBonusTypeIndex:  return "lightning";
            case SwapBonusTypeIndex:       return "swap";
            default: return null;
        }
    }

    [Header("CPU")]
    public NumberMatrixGame.Difficulty difficulty = NumberMatrixGame.Difficulty.NORMAL;
    [Tooltip("Identita CPU protivnika - vytvor/uprav pres Assets -> Create -> Number Matrix -> Cpu Opponent.")]
    public CpuOpponent opponent;

    [Header("Bonus / Malus vizual (herni logika bodu zatim NENI implementovana)")]
    public int bonusCellValue = 5;
    public int malusCellPenalty = 5;

    // Kanonicke poradi nazvu bonusu.
    public static readonly string[] BonusTypeNames = new string[]
    {
        "Double", "Freeze", "Swap", "Baby Rage", "Bomb", "Diamond", "TNT", "Teleport", "Lightning", "Finish", "Convert", "Kitty Paws"
    };

    // === ROZJEZD PRO KAZDOU HRU ===
    [Header("Rozjezd hry")]
    public NumberMatrixGame.StartPlayer whoStarts = NumberMatrixGame.StartPlayer.Random;
    public NumberMatrixGame.AxisAssignment axisAssignment = NumberMatrixGame.AxisAssignment.Random;
    [Tooltip("Radek, na kterem hra zacne - pouzije se JEN kdyz whoStarts = Player. -1 = nahodny.")]
    public int startRow = -1;
    [Tooltip("Sloupec, na kterem hra zacne - pouzije se JEN kdyz whoStarts = Player. -1 = nahodny.")]
    public int startColumn = -1;

    // == Aplikace dat level -> hra
    public void ApplyTo(NumberMatrixGame game)
    {
        if (game == null) return;
        game.rows = rows;
        game.columns = columns;
        game.minValue = minValue;
        game.maxValue = maxValue;
        game.difficulty = difficulty;
        game.whoStarts = whoStarts;
        game.axisAssignment = axisAssignment;
        game.bonusLevelMode = isBonusLevel;
        // CPU profil: vlastni cas premysleni, pokud se nema brat jen z difficulty.
        float effThinkTime = 0f;
        // A think time of zero or below leaves the game's own cpuThinkTime untouched, as does
        // having no opponent or one that takes speed from difficulty only.
        if (opponent != null && !opponent.speedFromDifficultyOnly) effThinkTime = opponent.customThinkTime;
        if (effThinkTime > 0f) game.cpuThinkTime = effThinkTime;
        if (startRow >= 0 || startColumn >= 0) game.InjectStartPosition(startRow < 0 ? (int?)null : startRow, startColumn < 0 ? (int?)null : startColumn);        
        // The plain settings above are applied even when this returns early; the game then gets no
        // explicit grid from this level.
        if (!useExplicitGrid || explicitCells == null || explicitCells.Count != rows * columns)
            return;       
        // Explicitni deska z Level Editoru.
        EnsureBonusTypeCountsSize();
        // Flat working copies are made so that per-play randomisation never changes the serialized
        // explicitCells.
        var cellTypes = new CellType[rows * columns];
        var cellValues = new int[rows * columns];
        var cellBonusIdx = new int[rows * columns];
        var cellBonusGuids = new string[rows * columns];
        var randomBonusPool = RandomBonusPool(isBonusLevel);
        for (int i = 0; i < explicitCells.Count; i++)
        {
            var c = explicitCells[i];
            cellTypes[i] = c.type;
            cellValues[i] = c.value;
            cellBonusIdx[i] = c.bonusTypeIndex;
            cellBonusGuids[i] = c.bonusLevelGuid;
            // Re-rolls only cells authored as Number; random cells are rolled in ResolveRandomCell
            // below.
            if (randomizeNumbersEachPlay && c.type == CellType.Number)
                cellValues[i] = Random.Range(minValue, maxValue + 1);
            // A resolved random cell always becomes Number or Bonus and gets an empty teleport
            // GUID, so a Teleport rolled here carries no fixed target.
            if (IsRandomCell(c.type))
            {
                ResolveRandomCell(c.type, randomBonusPool, out cellTypes[i], out cellValues[i], out cellBonusIdx[i]);
                cellBonusGuids[i] = "";
            }
        }
        // Nahodne rozmisteni bonusu: ciselne bunky se promichaji (Fisher-Yates) a postupne
        // se z nich udela tolik bonusu kazdeho typu, kolik udava bonusTypeCounts.
        if (randomizeBonusesEachPlay)
        {
            // Candidates are all Number cells after random cells are resolved, so a RandomNumber
            // cell can also receive a placed bonus.
            var bonusIndices = new List<int>();
            for (int i = 0; i < cellTypes.Length; i++)
                if (cellTypes[i] == CellType.Number) bonusIndices.Add(i);
            // Random.Range with int bounds excludes the maximum, so j falls in 0..i, as the
            // Fisher-Yates shuffle needs.
            for (int i = bonusIndices.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                var tmp = bonusIndices[i]; bonusIndices[i] = bonusIndices[j]; bonusIndices[j] = tmp;
            }
            // The cursor is shared across types, so types are filled in index order from the
            // shuffled list. With 5 number cells and counts Swap 3 and Bomb 4, Swap gets 3 cells,
            // Bomb gets the remaining 2, and later types get none.
            int cursor = 0;
            for (int t = 0; t < BonusTypeNames.Length && t < bonusTypeCounts.Count; t++)
            {
                // A count outside 0-99 is clamped; a negative count places nothing for that type.
                int count = Mathf.Clamp(bonusTypeCounts[t], 0, 99);
                for (int n = 0; n < count && cursor < bonusIndices.Count; n++, cursor++)
                {
                    int gi = bonusIndices[cursor];
                    cellTypes[gi] = CellType.Bonus;
                    cellBonusIdx[gi] = t;
                }
            }
        }
        var values = new int[rows, columns];
        var empty = new bool[rows, columns];
        var bonus = new int[rows, columns]; // -1 = zadny direct bonus, jinak index do BonusTypeNames
        var teleportGuids = new string[rows, columns];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                // Row-major index: with columns = 9, cell (1, 2) reads flat index 1 * 9 + 2 = 11.
                int i = r * columns + c;
                bonus[r, c] = -1;
                switch (cellTypes[i])
                {
                    case CellType.Number:  values[r, c] = cellValues[i]; break;
                    // Empty cells get value 0 and an empty flag. Any other case sets no value: it
                    // keeps 0 and bonus -1.
                    case CellType.Empty:   values[r, c] = 0; empty[r, c] = true; break;
                    case CellType.Bonus:   values[r, c] = bonusCellValue; bonus[r, c] = cellBonusIdx[i];
                        // Only Teleport bonus cells carry a target GUID; every other cell stays
                        // null in teleportGuids.
                        if (cellBonusIdx[i] == TeleportBonusTypeIndex) teleportGuids[r, c] = cellBonusGuids[i];
                        break;
                    case CellType.Malus:   values[r, c] = -malusCellPenalty; break;
                }
            }
        }
        // The grid is injected before the teleport targets; both arrays are rows by columns.
        game.InjectExplicitGrid(values, empty, bonus);
        game.InjectBonusLevelTargets(teleportGuids);
    }

    // Rozhodne nahodnou bunku na Number nebo Bonus - u RandomNumber je typ VZDYCKY Number.
    void ResolveRandomCell(CellType randomType, List<int> bonusPool, out CellType type, out int value, out int bonusIndex)
    {
        // Max(1, …) keeps the weighting valid when maxValue is below minValue.
        int numberSlots = Mathf.Max(1, maxValue - minValue + 1);
        // RandomBonus becomes a bonus whenever the pool is non-empty. RandomAny weighs each number
        // value and each pool type equally. With -12..12 there are 25 slots, and a 10-type pool
        // gives a bonus when the roll in 0..34 is 25 or more, a chance of 10 in 35.
        bool becomesBonus =
            randomType == CellType.RandomBonus ? bonusPool.Count > 0
            : randomType == CellType.RandomAny && bonusPool.Count > 0 && Random.Range(0, numberSlots + bonusPool.Count) >= numberSlots;
        // A number is rolled even for a cell that becomes a bonus; ApplyTo later overwrites that
        // value with bonusCellValue.
        value = Random.Range(minValue, maxValue + 1);
        // bonusIndex is 0 for number cells and is unused for them.
        bonusIndex = becomesBonus ? bonusPool[Random.Range(0, bonusPool.Count)] : 0;
        type = becomesBonus ? CellType.Bonus : CellType.Number;
    }

    // Vizualni intro desky (per-level):
    // Windmill (vychozi) = plocha rotace jako vetrnik;
    // Flip3D = otaceni kolem Y osy jako otaceni stranky.
    [Header("Uvodni animace desky")]
    [Tooltip("Windmill = plocha rotace jako vetrnik (vychozi). Flip3D = otaceni kolem Y osy jako otaceni stranky.")]
    public BoardIntroStyle boardIntroStyle = BoardIntroStyle.Windmill;

    public enum BoardIntroStyle { Windmill, Flip3D }

    // == Editor helpers

    /// Vygeneruje novy unikatni id (jen pokud zatim neexistuje).
    public void EnsureGuid()
    {
        // Format "N" gives 32 hex digits without hyphens; an existing non-empty guid is never
        // replaced.
        if (string.IsNullOrEmpty(guid))
            guid = System.Guid.NewGuid().ToString("N");
    }

    // Older asset files may have fewer bonus types (e.g. pre-Convert)
    public void EnsureBonusTypeCountsSize()
    {
        while (bonusTypeCounts.Count < BonusTypeNames.Length) bonusTypeCounts.Add(0);
    }
}
