/*
 * Revenue record whose public fields mirror the parameters of IAnalytics.TrackProductPurchased:
 * currency, content id, decimal revenue, quantity, order id and receipt id. Unlike most other
 * models here, its fields are public.
 */
namespace Game.Analytics.Model
{
    public class ProductPurchasedDataModel : DataModel
    {
        public string currency;
        public string contentId;
        public decimal revenue;
        public int quantity;
        public string orderId;
        public string receiptId;

        public ProductPurchasedDataModel(string currency, string contentId, decimal revenue, int quantity, string orderId, string receiptId)
        {
            this.currency = currency;
            this.contentId = contentId;
            this.revenue = revenue;
            this.quantity = quantity;
            this.orderId = orderId;
            this.receiptId = receiptId;
        }
    }
}
