/*
 * Purchase payload paid in gems. Besides the shared product fields, it records the gem cost, the
 * common, rare and epic trick amounts, and the gem balance. These are positional ints, so argument
 * order must match the constructor exactly.
 */
namespace Game.Analytics.Model
{
    public class ProductPurchaseHatDataModel : ProductPurchaseDataModel
    {
        private int gemCost;
        private int trickAmountCommon;
        private int trickAmountRare;
        private int trickAmountEpic;
        private int gemBalance;

        public ProductPurchaseHatDataModel(string productId, double userLevel, int gemCost, int trickAmountCommon, int trickAmountRare, int trickAmountEpic, int gemBalance, string purchaseStatus) 
            : base(productId, userLevel, purchaseStatus)
        {
            this.gemCost = gemCost;
            this.trickAmountCommon = trickAmountCommon;
            this.trickAmountRare = trickAmountRare;
            this.trickAmountEpic = trickAmountEpic;
            this.gemBalance = gemBalance;
        }
    }
}
