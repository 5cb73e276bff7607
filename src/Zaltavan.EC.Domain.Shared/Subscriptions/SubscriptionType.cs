namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Kind of a subscription: by time (one item per day) or by count (one item per session).
    /// The files name the members differently; each alias shares the value of the member it means.
    /// </summary>
    public enum SubscriptionType
    {
        Subscription = 0,
        FixedDuration = Subscription,

        CountCard = 1,
        Session = CountCard,
        ByTimes = CountCard,
        Number = CountCard
    }
}
