/*
 * Menu cursor sound variants, one per menu area plus a default.
 */
namespace MelvaRex.Sound
{
    public enum MenuCursorSound
    {
        Default,
        MainMenu,
        Play,
        Story,
        Slots,
        Options,
        HiScore,
        Replay
    }
}
