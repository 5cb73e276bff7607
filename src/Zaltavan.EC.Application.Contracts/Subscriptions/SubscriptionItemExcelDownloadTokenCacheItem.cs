/*
 * Serializable holder for one token string; Token starts as null! and must be assigned.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    [Serializable]
    public class SubscriptionItemExcelDownloadTokenCacheItem
    {
        public string Token { get; set; } = null!;
    }
}
