/*
 * Real-money purchase payload. It extends the shared product fields with the current stage and the
 * gem and coin balances, passed as three ints in that order before the status string.
 */
namespace Game.Analytics.Model
{
    public class ProductPurchaseIAPDataModel : ProductPurchaseDataModel
    {
        private int currentStage;
        private int gemsBalance;
        private int coinsBalance;

        public ProductPurchaseIAPDataModel(string productId, double userLevel, int currentStage, int gemsBalance, int coinsBalance, string purchaseStatus) 
            : base(productId, userLevel, purchaseStatus)
        {
            this.currentStage = currentStage;
            this.gemsBalance = gemsBalance;
            this.coinsBalance = coinsBalance;
        }
    }
}
