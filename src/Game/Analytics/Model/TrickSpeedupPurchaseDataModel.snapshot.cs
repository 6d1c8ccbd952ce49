/*
 * Payload for buying a trick speedup with gems: trick type, fragments left, level reached, player
 * level as a double, and the gem price. Fragments come before level in the constructor.
 */
namespace Game.Analytics.Model
{
    public class TrickSpeedupPurchaseDataModel : DataModel
    {
        private string trickType;
        private int fragments_left;
        private int level_reached;
        private double playerLevel;
        private int gemsPrice;

        public TrickSpeedupPurchaseDataModel(string trickType, int fragments_left, int level_reached, double playerLevel, int gemsPrice)
        {
            this.trickType = trickType;
            this.fragments_left = fragments_left;
            this.level_reached = level_reached;
            this.playerLevel = playerLevel;
            this.gemsPrice = gemsPrice;
        }
    }
}
