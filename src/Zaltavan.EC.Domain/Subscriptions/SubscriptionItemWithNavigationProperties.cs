using Volo.Abp.Identity;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A subscription item with the rows it points to (left joins: a missing row is null).
    /// </summary>
    public class SubscriptionItemWithNavigationProperties
    {
        public SubscriptionItem SubscriptionItem { get; set; }

        public Subscription? Subscription { get; set; }

        public SubscriptionPayment? SubscriptionPayment { get; set; }

        public Resource? Resource { get; set; }

        public ResourceCategory? ResourceCategory { get; set; }

        public ResourceType? ResourceType { get; set; }

        public IdentityUser? Consumer { get; set; }
    }
}
