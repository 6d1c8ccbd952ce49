/*
 * Dialog lifecycle stages, declared as Showing, Shown, Closing, Closed.
 */
namespace MelvaRex.UI.Dialog
{
    public enum State
    {
        Showing,

        Shown,

        Closing,

        Closed,
    }
}
