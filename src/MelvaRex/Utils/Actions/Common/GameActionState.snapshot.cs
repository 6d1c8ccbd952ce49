/*
 * Game action lifecycle states, starting from WAITING as value 0.
 */
namespace MelvaRex.Utils.Actions.Common
{
    public enum GameActionState
    {
        WAITING,

        PERFORMING,
        
        COMPLETED,
        
        FORCING_COMPLETE,
        
        CLEARING,
    }
}
