// SKELETON: to be implemented (game screen issue)
using System;
using System.Collections.Generic;
using MelvaRex.Utils;

public class HighScoreManager : Singleton<HighScoreManager>
{
    public enum Board { Story, NeverEnding }

    [Serializable]
    public class Entry
    {
        public string name;
        public int totalScore;
    }

    public List<Entry> GetLocal(Board board) => throw new NotImplementedException();
    public static bool IsPlaceholder(Entry entry) => throw new NotImplementedException();
    public bool WouldQualify(int totalScore, Board board) => throw new NotImplementedException();
    public void AddStoryRunScore(string name, int totalScore, Board board, string replayFile) => throw new NotImplementedException();
    public void InvalidateGlobalCache() => throw new NotImplementedException();
}
