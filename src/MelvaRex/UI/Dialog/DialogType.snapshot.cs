/*
 * Dialog categories: SYSTEM or SCREEN, with SYSTEM as value 0.
 */
namespace MelvaRex.UI.Dialog
{
    public enum DialogType
    {
        SYSTEM,
        SCREEN,
    }
}
