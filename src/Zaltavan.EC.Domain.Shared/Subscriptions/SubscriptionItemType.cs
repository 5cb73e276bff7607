namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Kind of a subscription item: a paid (regular) item, or a free one that may be exchanged.
    /// Aliases share the value of the member they mean.
    /// </summary>
    public enum SubscriptionItemType
    {
        Regular = 0,
        Normal = Regular,

        ExchangeableSession = 1,
        FreeSubscription = ExchangeableSession
    }
}
