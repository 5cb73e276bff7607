namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// State of a subscription. The values are 10 apart: the change reasons of a state take the values
    /// from the state's value up to value + 8 (see <see cref="SubscriptionChangeReason"/>).
    /// </summary>
    public enum SubscriptionStatus
    {
        Subscribed = 10,
        Suspended = 20,
        Expired = 30,
        Canceled = 40
    }
}
