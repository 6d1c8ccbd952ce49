/*
 * Abstract base type for event payloads, whose subclasses ValidateData matches against events.
 */
namespace Game.Analytics
{
    public abstract class DataModel
    {
        protected DataModel()
        {
        }
    }
}
