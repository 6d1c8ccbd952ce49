/*
 * Extends the unlock payload with level reached, player level, coin cost and purchase status. Its
 * constructor takes level_reached before fragments_left, the reverse of
 * TrickSpeedupPurchaseDataModel's order.
 */
namespace Game.Analytics.Model
{
    public class TrickUpgradeDataModel : TrickUnlockDataModel
    {
        private int level_reached;
        private double playerLevel;
        private int coinsCost;
        private string purchaseStatus;

        public TrickUpgradeDataModel(string trickType, int level_reached, int fragments_left, double playerLevel, int coinsCost, string purchaseStatus): base(trickType, fragments_left)
        {
            this.level_reached = level_reached;
            this.playerLevel = playerLevel;
            this.coinsCost = coinsCost;
            this.purchaseStatus = purchaseStatus;
        }
    }

}
