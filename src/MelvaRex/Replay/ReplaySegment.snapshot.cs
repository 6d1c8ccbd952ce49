/*
 * Replay segment kinds: a level, a bonus excursion, or the continuation of a level.
 */
namespace MelvaRex.Replay
{
    public enum ReplaySegment
    {
        Level,
        BonusExcursion,
        LevelContinuation,
    }
}
