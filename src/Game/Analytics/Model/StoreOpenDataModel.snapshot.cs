/*
 * Store-open payload with a single notification flag, set at construction.
 */
namespace Game.Analytics.Model
{
    public class StoreOpenDataModel : DataModel
    {
        private bool notification;

        public StoreOpenDataModel(bool notification)
        {
            this.notification = notification;
        }
    }
}
