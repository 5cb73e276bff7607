using Volo.Abp.Identity;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// A subscription payment with the rows it points to (left joins: a missing row is null).
    /// </summary>
    public class SubscriptionPaymentWithNavigationProperties
    {
        public SubscriptionPayment SubscriptionPayment { get; set; }

        public Subscription? Subscription { get; set; }

        public Resource? Resource { get; set; }

        public IdentityUser? AppUser { get; set; }
    }
}
