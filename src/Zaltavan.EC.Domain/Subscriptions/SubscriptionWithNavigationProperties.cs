using Volo.Abp.Identity;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A subscription with the rows it points to (left joins: a missing row is null).
    /// </summary>
    public class SubscriptionWithNavigationProperties
    {
        public Subscription Subscription { get; set; }

        public Resource? Resource { get; set; }

        public ResourceType? ResourceType { get; set; }

        public IdentityUser? AppUser { get; set; }
    }
}
