namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A subscription change with its subscription (left join: null when missing).
    /// </summary>
    public class SubscriptionChangeWithNavigationProperties
    {
        public SubscriptionChange SubscriptionChange { get; set; }

        public Subscription? Subscription { get; set; }
    }
}
