/*
 * Shared string values that label purchase results, and purchased, cancelled or missing currency,
 * in analytics data.
 */
namespace Game.Analytics
{
    public class AnalyticsConstants
    {
        /// <summary>
        /// The first five values are purchase statuses. The last four name currency outcomes.
        /// </summary>
        public static readonly string PURCHASE_STATUS_SUCCESS = "purchased";
        public static readonly string PURCHASE_STATUS_UNSUCCESS = "unsuccess";
        public static readonly string PURCHASE_STATUS_UNKNOWN = "unknown";
        public static readonly string PURCHASE_STATUS_CANCELLED = "cancelled";
        public static readonly string PURCHASE_STATUS_NOT_ENOUGH = "not_enough";
        public static readonly string PURCHASED_COINS = "purchased_coins";
        public static readonly string PURCHASED_GEMS = "purchased_gems";
        /// <summary>
        /// This value is spelled with one l, while PURCHASE_STATUS_CANCELLED uses two, so string
        /// comparisons must use the exact text.
        /// </summary>
        public static readonly string CANCELLED_GEMS = "canceled_gems";
        public static readonly string NOT_ENOUGH_COINS_GEMS = "not_enough_coins_gems";
    }
}
