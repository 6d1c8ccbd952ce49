/*
 * Input mode choice; Auto is value 0 and the OptionsDefaults default.
 */
namespace MelvaRex.Controls
{
    public enum InputMode
    {
        Auto,
        KeyboardMouse,
        Gamepad
    }
}
