/*
 * Payload holding only a product id; it derives from DataModel directly, not
 * ProductPurchaseDataModel.
 */
namespace Game.Analytics.Model
{
    public class ProductPurchaseDemoDataModel : DataModel
    {
        private string productId;

        public ProductPurchaseDemoDataModel(string productId)
        {
            this.productId = productId;
        }
    }
}
