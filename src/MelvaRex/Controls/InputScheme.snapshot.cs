/*
 * Concrete input scheme; unlike InputMode it has no Auto member.
 */
namespace MelvaRex.Controls
{
    public enum InputScheme
    {
        KeyboardMouse,
        Gamepad,
    }
}
