/*
 * Supplies replayed moves as an ultimate flag plus row and column, and level transitions.
 */
namespace MelvaRex.Replay
{
    public interface IReplayDriver
    {
        bool TryGetNextAction(out bool isUltimate, out int row, out int column);

        bool HasNextLevel { get; }
        void PrepareNextLevel();
        void NotifyReplayFinished();
    }
}
