/*
 * An abstract base carries a single token string, and the serializable subclass adds nothing, so
 * each cached instance holds only that token.
 */
using System;

namespace Zaltavan.EC.Subscriptions;
public abstract class SubscriptionItemObserverDownloadTokenCacheItemBase
{
    public string Token { get; set; } = null!;
}
[Serializable]
public  class SubscriptionItemObserverDownloadTokenCacheItem : SubscriptionItemObserverDownloadTokenCacheItemBase
{
}
