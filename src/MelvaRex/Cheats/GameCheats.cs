/*
 * Defines cheat match outcomes, while Available always reports false.
 */
namespace MelvaRex.Cheats
{
    public static class GameCheats
    {
        public enum Outcome
        {
            Win,
            Lose,
            Draw
        }

        public static bool Available => false;
    }
}
