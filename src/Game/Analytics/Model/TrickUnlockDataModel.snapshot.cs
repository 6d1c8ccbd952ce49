/*
 * Trick unlock payload of trick type and fragments left. Its fields are protected so
 * TrickUpgradeDataModel inherits them.
 */
namespace Game.Analytics.Model
{
    public class TrickUnlockDataModel : DataModel
    {
        protected string trickType;
        protected int fragments_left;

        public TrickUnlockDataModel(string trickType, int fragments_left)
        {
            this.trickType = trickType;
            this.fragments_left = fragments_left;
        }
    }
}
