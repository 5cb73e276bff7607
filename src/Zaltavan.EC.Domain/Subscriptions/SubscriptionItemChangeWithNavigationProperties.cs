namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A subscription item change with its item (null when the item is missing or deleted).
    /// </summary>
    public class SubscriptionItemChangeWithNavigationProperties
    {
        public SubscriptionItemChange SubscriptionItemChange { get; set; }

        public SubscriptionItem? SubscriptionItem { get; set; }
    }
}
