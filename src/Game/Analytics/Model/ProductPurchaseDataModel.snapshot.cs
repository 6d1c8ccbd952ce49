/*
 * Shared base for purchase payloads, holding product id, user level and purchase status. Its
 * constructor is protected, so only subclasses create instances.
 */
namespace Game.Analytics.Model
{
    public class ProductPurchaseDataModel : DataModel
    {
        protected string productId;
        protected double userLevel;
        protected string purchaseStatus;

        protected ProductPurchaseDataModel(string productId, double userLevel, string purchaseStatus)
        {
            this.productId = productId;
            this.userLevel = userLevel;
            this.purchaseStatus = purchaseStatus;
        }
    }
}
