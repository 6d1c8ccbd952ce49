/*
 * DataModel carrying a single integer index for an analytics event.
 */
namespace Game.Analytics.Model
{
    public class AtfBubbleDataModel : DataModel
    {
        private int index;

        public AtfBubbleDataModel(int index)
        {
            this.index = index;
        }
    }
}
