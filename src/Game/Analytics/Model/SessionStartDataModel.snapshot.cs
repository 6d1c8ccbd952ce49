/*
 * Session-start snapshot of the player's XP, coin and gem amounts and total matches. All four are
 * ints, passed in that order.
 */
namespace Game.Analytics.Model
{
    public class SessionStartDataModel : DataModel
    {
        private int xpAmount;
        private int coinsAmount;
        private int gemsAmount;
        private int totalMatches;

        public SessionStartDataModel(int xpAmount, int coinsAmount, int gemsAmount, int totalMatches)
        {
            this.xpAmount = xpAmount;
            this.coinsAmount = coinsAmount;
            this.gemsAmount = gemsAmount;
            this.totalMatches = totalMatches;
        }
    }
}
