namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// State of a subscription item. The files name some members differently; each alias shares the value of the member it means.
    /// </summary>
    public enum SubscriptionItemStatus
    {
        Pending = 0,
        Initialized = Pending,

        Confirmed = 1,

        Consumed = 2,
        Used = Consumed,

        Refunded = 3,
        Refund = Refunded,

        Voided = 4,
        Postponed = Voided,

        Canceled = 5,
        Abolish = Canceled
    }
}
