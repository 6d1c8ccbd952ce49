/*
 * Purchase payload paid in coins for a trick. Besides the shared product id, user level and
 * status, it records coin cost, trick id, coin balance, and the trick's inventory level and
 * fragment count. The constructor takes trickId between coinCost and coinBalance.
 */
namespace Game.Analytics.Model
{
    public class ProductPurchaseDDDataModel : ProductPurchaseDataModel
    {
        private int coinCost;
        private string trickId;
        private int coinBalance;
        private int trickInventoryLevel;
        private int trickInventoryFragments;

        public ProductPurchaseDDDataModel(string productId, double userLevel, int coinCost, string trickId, int coinBalance, int trickInventoryLevel, int trickInventoryFragments, string purchaseStatus) 
            : base(productId, userLevel, purchaseStatus)
        {
            this.coinCost = coinCost;
            this.trickId = trickId;
            this.coinBalance = coinBalance;
            this.trickInventoryLevel = trickInventoryLevel;
            this.trickInventoryFragments = trickInventoryFragments;
        }
    }
}
