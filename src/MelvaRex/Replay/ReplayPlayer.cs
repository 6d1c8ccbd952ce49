// SKELETON: to be implemented (game screen / replay issues)
using System;
using UnityEngine;

namespace MelvaRex.Replay
{
    public class ReplayPlayer : MonoBehaviour, IReplayDriver
    {
        public bool IsPlaying => throw new NotImplementedException();
        public bool IsPaused => throw new NotImplementedException();
        public float Speed { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int CurrentLevelIndex => throw new NotImplementedException();
        public int DisplayLevelCount => throw new NotImplementedException();
        public int DisplayLevelNumber => throw new NotImplementedException();
        public int StoryLevelNumber => throw new NotImplementedException();
        public event Action OnStateChanged;
        public Action OnBeforeLevelJump;
        public Action<ReplayLevelEntry> OnLevelStarted;
        public Action OnReplayFinished;
        public void TogglePause() => throw new NotImplementedException();
        public void FirstLevel() => throw new NotImplementedException();
        public void PreviousLevel() => throw new NotImplementedException();
        public void NextLevel() => throw new NotImplementedException();
        public void LastLevel() => throw new NotImplementedException();
        public void PlayReplay(ReplayData replay, NumberMatrixGame game) => throw new NotImplementedException();
        public void StopReplay(NumberMatrixGame game) => throw new NotImplementedException();
        public bool TryGetNextAction(out bool isUltimate, out int row, out int column) => throw new NotImplementedException();
        public bool HasNextLevel => throw new NotImplementedException();
        public void PrepareNextLevel() => throw new NotImplementedException();
        public void NotifyReplayFinished() => throw new NotImplementedException();
    }
}
