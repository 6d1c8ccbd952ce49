using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelvaRex.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Vlastni levely hrace: jeden soubor na level ve slozce Levels v persistentDataPath, pojmenovany
/// podle guid (prejmenovani levelu soubor nemeni). Soupere JSON levelu nenese (je to odkaz na
/// asset): uklada se vedle nej jmenem assetu a pri nacteni se hleda mezi souperi Story levelu,
/// ktere nabizi editor.
/// </summary>
public static class ExternalLevelStore
{
    private const string Extension = ".json";

    private static string FolderPath => Path.Combine(Application.persistentDataPath, "Levels");

    /// <summary>Vsechny ulozene levely podle jmena (stejna jmena podle souboru); vadny soubor se preskoci.</summary>
    public static List<LevelData> LoadAll()
    {
        var levels = new List<LevelData>();
        if (!Directory.Exists(FolderPath)) return levels;
        foreach (string path in Directory.GetFiles(FolderPath, "*" + Extension).OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                JObject file = JObject.Parse(File.ReadAllText(path));
                LevelData level = ScriptableObject.CreateInstance<LevelData>();
                JsonUtility.FromJsonOverwrite(file["level"].ToString(), level);
                level.opponent = FindOpponent((string)file["opponent"]);
                levels.Add(level);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ExternalLevelStore] " + Path.GetFileName(path) + ": " + e.Message);
            }
        }
        return levels.OrderBy(l => l.levelName ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>Zapise level (s jmenem assetu soupere) do jeho souboru.</summary>
    public static void Save(LevelData level)
    {
        Directory.CreateDirectory(FolderPath);
        var file = new JObject
        {
            ["opponent"] = level.opponent != null ? level.opponent.name : null,
            ["level"] = JObject.Parse(JsonUtility.ToJson(level)),
        };
        File.WriteAllText(Path.Combine(FolderPath, FileNameFor(level)), file.ToString());
    }

    public static void Delete(LevelData level)
    {
        File.Delete(Path.Combine(FolderPath, FileNameFor(level)));
    }

    public static string FileNameFor(LevelData level)
    {
        return level.guid + Extension;
    }

    /// <summary>Souper Story levelu s timto jmenem assetu; zadny, kdyz takovy neni.</summary>
    private static CpuOpponent FindOpponent(string assetName)
    {
        StoryModeManager story = Singleton<StoryModeManager>.Instance;
        if (string.IsNullOrEmpty(assetName) || story == null || story.levels == null) return null;
        foreach (LevelData level in story.levels)
        {
            if (level != null && level.opponent != null && level.opponent.name == assetName) return level.opponent;
        }
        return null;
    }
}
