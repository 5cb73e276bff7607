using Volo.Abp.Identity;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.School.Staffs;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A subscription item observer with the rows it points to: the item, the observing staff member,
    /// the consumer (user), the payment, the subscription and the resource (left joins: a missing row is null).
    /// </summary>
    public class SubscriptionItemObserverWithNavigationProperties
    {
        public SubscriptionItemObserver SubscriptionItemObserver { get; set; }

        public SubscriptionItem? SubscriptionItem { get; set; }

        public Staff? Observer { get; set; }

        public IdentityUser? Consumer { get; set; }

        public SubscriptionPayment? SubscriptionPayment { get; set; }

        public Subscription? Subscription { get; set; }

        public Resource? Resource { get; set; }
    }
}
