/*
 * Serializable cache item wrapping a payment export download token.
 */
using System;

namespace Zaltavan.EC.Payments
{
    [Serializable]
    public class SubscriptionPaymentExcelDownloadTokenCacheItem
    {
        public string Token { get; set; } = null!;
    }
}
