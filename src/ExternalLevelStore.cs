// SKELETON: to be implemented (level editor issue)
using System;
using System.Collections.Generic;

public static class ExternalLevelStore
{
    public static List<LevelData> LoadAll() => throw new NotImplementedException();
    public static void Save(LevelData level) => throw new NotImplementedException();
    public static void Delete(LevelData level) => throw new NotImplementedException();
    public static string FileNameFor(LevelData level) => throw new NotImplementedException();
}
