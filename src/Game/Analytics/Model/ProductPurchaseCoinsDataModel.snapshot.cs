/*
 * Purchase payload for buying coins with gems. It adds gem cost, gem balance and coin amount to
 * the product id, user level and status kept by ProductPurchaseDataModel.
 */
namespace Game.Analytics.Model
{
    public class ProductPurchaseCoinsDataModel : ProductPurchaseDataModel
    {
        private int gemCost;
        private int gemBalance;
        private int coinsAmount;

        public ProductPurchaseCoinsDataModel(string productId, double userLevel, int gemCost, int gemBalance, int coinsAmount, string purchaseStatus)
            : base(productId, userLevel, purchaseStatus)
        {
            this.gemCost = gemCost;
            this.gemBalance = gemBalance;
            this.coinsAmount = coinsAmount;
        }
    }
}
