/*
 * Named easing curve choices; Linear is value 0, the enum default.
 */
namespace MelvaRex.Core
{
    public enum EaseType
    {
        Linear,
        EaseIn,
        EaseOut,
        EaseInOut,
        EaseOutBack,
    }
}
