/*
 * DataModel carrying one string, iid, for an accepted invite.
 */
namespace Game.Analytics.Model
{
    public class PvPInviteAcceptDataModel : DataModel
    {
        private string iid;

        public PvPInviteAcceptDataModel(string iid)
        {
            this.iid = iid;
        }
    }
}
