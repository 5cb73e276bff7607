/*
 * Defines a serializable cache entry that holds one string token, with the property declared on an
 * abstract base class.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    public abstract class SubscriptionItemChangeDownloadTokenCacheItemBase
    {
        public string Token { get; set; }
    }

    [Serializable]
    public class SubscriptionItemChangeDownloadTokenCacheItem : SubscriptionItemChangeDownloadTokenCacheItemBase
    {
    }
}
