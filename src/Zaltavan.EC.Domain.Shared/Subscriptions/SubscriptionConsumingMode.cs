namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// How an item is consumed: a whole day (time-based subscriptions) or a session (count-based subscriptions).
    /// Aliases share the value of the member they mean.
    /// </summary>
    public enum SubscriptionConsumingMode
    {
        AllDay = 0,
        ByTime = AllDay,
        TrainingDay = AllDay,

        Session = 1,
        ByChargeItem = Session,
        Duration = Session
    }
}
