/*
 * Invite payload with friend and bot flags; public iid stays null until assigned.
 */
namespace Game.Analytics.Model
{
    public class PvPInviteDataModel : DataModel
    {
        private bool friend;
        private bool bot;

        public string iid;

        public PvPInviteDataModel(bool friend, bool bot)
        {
            this.friend = friend;
            this.bot = bot;
        }
    }
}
