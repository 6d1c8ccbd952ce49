/*
 * Asset that maps a (set, digit) pair to a sprite by parsing sprite names of the form
 * Numbers_{set}_{digit}. The parsed two-level dictionary is built lazily on the first query and
 * rebuilt after OnValidate marks it dirty. Three GetSprite overloads pick the set to use: the
 * current set, the positive or negative set chosen by sign, or an explicit set. Changing any of
 * the three set indices needs no rebuild, because the lookup already holds every set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

[CreateAssetMenu(fileName = "NumberSpriteSet", menuName = "Number Matrix/Number Sprite Set")]
public class NumberSpriteSet : ScriptableObject
{
    [Tooltip("Source texture containing all sets (e.g. Numbers.png). Used by 'Rebuild From Texture'.")]
    [SerializeField] private Texture2D sourceTexture;

    [Tooltip("Which set (style) is currently active. Change this to switch every digit's look at once.")]
    [SerializeField] private int currentSet;

    [Header("Separate sets by sign (optional)")]
    [Tooltip("Which set to use for POSITIVE numbers when a cell has 'Use Separate Sprite Sets By Sign' enabled. Independent from Current Set above.")]
    [SerializeField] private int positiveSet;

    [Tooltip("Which set to use for NEGATIVE numbers when a cell has 'Use Separate Sprite Sets By Sign' enabled. Independent from Current Set above.")]
    [SerializeField] private int negativeSet;

    [Tooltip("Every digit sprite across all sets, named Numbers_{set}_{digit}. Populated automatically by 'Rebuild From Texture'.")]
    [SerializeField] private List<Sprite> sourceSprites = new();

    // Parsed view of sourceSprites, rebuilt lazily.
    private Dictionary<int, Dictionary<int, Sprite>> lookup;
    /// <summary>
    /// Starts true so the first query builds the lookup.
    /// </summary>
    private bool dirty = true;

    public int CurrentSet
    {
        get => currentSet;
        set => currentSet = value;
    }

    public int PositiveSet
    {
        get => positiveSet;
        set => positiveSet = value;
    }

    public int NegativeSet
    {
        get => negativeSet;
        set => negativeSet = value;
    }

    /// <summary>
    /// Inspector edits may change sourceSprites, so the parsed view is discarded and rebuilt on the
    /// next query.
    /// </summary>
    private void OnValidate() => dirty = true;

    private static readonly Regex NamePattern = new(@"^Numbers_(\d+)_(\d+)$");

    private void BuildLookupIfNeeded()
    {
        // The null check also covers a freshly loaded asset, since the lookup field is not
        // serialized.
        if (!dirty && lookup != null) return;
        lookup = new Dictionary<int, Dictionary<int, Sprite>>();
        foreach (var s in sourceSprites)
        {
            if (s == null) continue;
            var m = NamePattern.Match(s.name);
            // Sprites whose names do not match the pattern are skipped without error.
            if (!m.Success) continue;
            int set = int.Parse(m.Groups[1].Value);
            int digit = int.Parse(m.Groups[2].Value);
            if (!lookup.TryGetValue(set, out var digits))
                lookup[set] = digits = new Dictionary<int, Sprite>();
            // "Numbers_2_7" goes to set 2, digit 7; a later sprite with the same name pair
            // overwrites the earlier one.
            digits[digit] = s;
        }
        dirty = false;
    }

    public Sprite GetSprite(int digit) => GetSprite(currentSet, digit);

    /// <summary>
    /// Ignores currentSet and uses the sign-specific sets instead.
    /// </summary>
    public Sprite GetSprite(int digit, bool isNegative) => GetSprite(isNegative ? negativeSet : positiveSet, digit);

    public Sprite GetSprite(int set, int digit)
    {
        BuildLookupIfNeeded();
        // Returns null when either the set or the digit is absent.
        return lookup.TryGetValue(set, out var digits) && digits.TryGetValue(digit, out var s) ? s : null;
    }

    public List<int> AvailableSets
    {
        get
        {
            BuildLookupIfNeeded();
            // Returns a new ascending list, so callers cannot alter the lookup through it.
            return lookup.Keys.OrderBy(k => k).ToList();
        }
    }
}
