/*
 * Pairs a change record, declared non-null, with its subscription item, which may be null.
 */
namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemChangeWithNavigationPropertiesDto
    {
        public SubscriptionItemChangeDto SubscriptionItemChange { get; set; } = null!;

        public SubscriptionItemDto? SubscriptionItem { get; set; }
    }
}
