using System;
using Volo.Abp.Identity;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// A payment order with its subscription, resource and user, and what the service adds: local period dates,
    /// the face-to-face payment method, the reconciled charge item, and the subscription's money figures.
    /// </summary>
    public class SubscriptionPaymentWithNavigationPropertiesDto
    {
        public SubscriptionPaymentDto SubscriptionPayment { get; set; } = null!;

        public SubscriptionDto? Subscription { get; set; }

        public ResourceDto? Resource { get; set; }

        public IdentityUserDto? AppUser { get; set; }

        public DateTime? ResourceBeginDate { get; set; }

        public DateTime? ResourceEndDate { get; set; }

        public Guid? PaymentMethodId { get; set; }

        public string? PaymentMethodName { get; set; }

        public bool IsAccountChecked { get; set; }

        public Guid? ChargeItemId { get; set; }

        public string? ChargeItemNumber { get; set; }

        public string? ChargeItemDescription { get; set; }

        public bool HasCreatedSubscriptionItem { get; set; }

        public decimal SubscriptionCumulativePaymentAmount { get; set; }

        public string? SubscriptionCumulativePaymentAmountString { get; set; }

        public decimal SubscriptionCurrentCumulativePaymentAmount { get; set; }

        public string? SubscriptionCurrentCumulativePaymentAmountString { get; set; }

        public decimal SubscriptionRefundableAmount { get; set; }

        public string? SubscriptionRefundableAmountString { get; set; }
    }
}
