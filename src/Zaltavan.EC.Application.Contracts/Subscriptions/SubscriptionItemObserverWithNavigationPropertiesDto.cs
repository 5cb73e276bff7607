/*
 * Pairs an observer record, declared non-null, with its subscription item, which may be null.
 */
namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemObserverWithNavigationPropertiesDto
    {
        public SubscriptionItemObserverDto SubscriptionItemObserver { get; set; } = null!;

        public SubscriptionItemDto? SubscriptionItem { get; set; }
    }
}
