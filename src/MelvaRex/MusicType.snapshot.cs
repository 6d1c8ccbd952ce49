/*
 * Music track kinds: main menu music or in-game music.
 */
namespace MelvaRex
{
    public enum MusicType
    {
        Main_Menu,
        Ingame,
    }
}
