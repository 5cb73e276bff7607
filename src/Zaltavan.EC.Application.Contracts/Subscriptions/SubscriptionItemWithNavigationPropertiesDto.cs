/*
 * Wraps a subscription item, declared non-null, with its subscription, payment, resource,
 * category, type and consumer, each nullable. It also repeats six of the item's date members at
 * top level. Because they are separate properties, they can hold values that differ from those
 * inside SubscriptionItem.
 */
using System;
using Volo.Abp.Identity;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemWithNavigationPropertiesDto
    {
        public SubscriptionItemDto SubscriptionItem { get; set; } = null!;

        public SubscriptionDto? Subscription { get; set; }

        public SubscriptionPaymentDto? SubscriptionPayment { get; set; }

        public ResourceDto? Resource { get; set; }

        public ResourceCategoryDto? ResourceCategory { get; set; }

        public ResourceTypeDto? ResourceType { get; set; }

        public IdentityUserDto? Consumer { get; set; }

        public DateTime? PlannedDateTime { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public DateTime? BelongDate { get; set; }

        public DateTime? ConsumedDateTime { get; set; }

        public DateTime? NegativeBelongDate { get; set; }
    }
}
