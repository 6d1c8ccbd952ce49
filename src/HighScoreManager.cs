using System;
using System.Collections.Generic;
using System.IO;
using MelvaRex;
using MelvaRex.UI;
using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using UnityEngine;

/// <summary>
/// Lokalni tabulky nejlepsich souctu Story behu, jedna pro Story a jedna pro Never Ending.
/// Kazda tabulka ma vzdy TableSize radku: skutecne zaznamy od nejvyssiho, zbytek dopln
/// prazdne radky (placeholdery). Uklada se do jednoho souboru pres SaveFormat.
/// </summary>
public class HighScoreManager : Singleton<HighScoreManager>
{
    public enum Board { Story, NeverEnding }

    public const int TableSize = 10;
    private const string FileName = "hiscores.dat";

    [Serializable]
    public class Entry
    {
        /// <summary>Podpis bez tagu (prosty text).</summary>
        public string name;
        /// <summary>Podpis ve formatu SignatureFormat (barva, font, ikonky).</summary>
        public string signature;
        public int totalScore;
        public string replayFile;
    }

    [Serializable]
    private class Tables
    {
        public List<Entry> story = new List<Entry>();
        public List<Entry> neverEnding = new List<Entry>();
    }

    private Tables _tables;

    private static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

    /// <summary>Radky tabulky od nejvyssiho souctu; vzdy TableSize radku, prazdna mista jsou placeholdery.</summary>
    public List<Entry> GetLocal(Board board)
    {
        return new List<Entry>(Table(board));
    }

    /// <summary>Prazdny radek tabulky - nema podpis a nepocita se do poradi.</summary>
    public static bool IsPlaceholder(Entry entry)
    {
        return entry == null || string.IsNullOrEmpty(entry.signature);
    }

    /// <summary>
    /// Soucet se do tabulky dostane, kdyz je kladny a bud je v tabulce volny radek, nebo je vyssi
    /// nez nejnizsi skutecny zaznam (pri rovnosti zustava novy soucet pod starym).
    /// </summary>
    public bool WouldQualify(int totalScore, Board board)
    {
        if (totalScore <= 0) return false;
        List<Entry> table = Table(board);
        int real = 0;
        int lowest = int.MaxValue;
        foreach (Entry e in table)
        {
            if (IsPlaceholder(e)) continue;
            real++;
            lowest = Mathf.Min(lowest, e.totalScore);
        }
        return real < TableSize || totalScore > lowest;
    }

    /// <summary>Zapise soucet behu pod podpisem do tabulky a ulozi ji; nekvalifikovany soucet se zahodi.</summary>
    public void AddStoryRunScore(string name, int totalScore, Board board, string replayFile)
    {
        if (!WouldQualify(totalScore, board)) return;
        string signature = SignatureFormat.Sanitize(name);
        List<Entry> table = Table(board);
        // Novy zaznam na konec: Normalize ho zaradi pod vsechny se stejnym nebo vyssim souctem.
        table.Add(new Entry
        {
            name = SignatureFormat.StripTags(signature),
            signature = signature,
            totalScore = totalScore,
            replayFile = replayFile
        });
        Normalize(table);
        Save();
    }

    /// <summary>
    /// Globalni tabulka by se po zapisu nacetla znovu; bez serveru se nic neuklada do cache,
    /// takze neni co zahodit.
    /// </summary>
    public void InvalidateGlobalCache()
    {
    }

    private List<Entry> Table(Board board)
    {
        if (_tables == null) Load();
        return board == Board.NeverEnding ? _tables.neverEnding : _tables.story;
    }

    private void Load()
    {
        try
        {
            _tables = SaveFormat.Read<Tables>(FilePath);
        }
        catch (Exception e)
        {
            DebugUtils.LogError("HighScoreManager: nacteni tabulek selhalo: " + e, e);
        }
        if (_tables == null) _tables = new Tables();
        if (_tables.story == null) _tables.story = new List<Entry>();
        if (_tables.neverEnding == null) _tables.neverEnding = new List<Entry>();
        Normalize(_tables.story);
        Normalize(_tables.neverEnding);
    }

    // Skutecne zaznamy nahoru (od nejvyssiho), nejvys TableSize radku, zbytek placeholdery.
    private static void Normalize(List<Entry> table)
    {
        List<Entry> real = table.FindAll(e => !IsPlaceholder(e));
        // Stabilni razeni: pri rovnosti zustava starsi zaznam vys.
        List<Entry> sorted = new List<Entry>();
        foreach (Entry e in real)
        {
            int at = 0;
            while (at < sorted.Count && sorted[at].totalScore >= e.totalScore) at++;
            sorted.Insert(at, e);
        }
        table.Clear();
        for (int i = 0; i < TableSize; i++)
            table.Add(i < sorted.Count ? sorted[i] : new Entry { name = "", signature = "" });
    }

    private void Save()
    {
        try
        {
            SaveFormat.Write(FilePath, _tables);
        }
        catch (Exception e)
        {
            DebugUtils.LogError("HighScoreManager: ulozeni tabulek selhalo: " + e, e);
        }
    }
}
