/*
 * Output for one subscription, with ABP's full audit fields. Besides its period, state and counts,
 * it carries payment figures: original, discount, actual, pending refund and refunded amounts,
 * plus a Currency string. Creator and Modifier hold IdentityUserDto objects alongside the audit
 * user ids.
 */
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;
using Zaltavan.EC.Payments;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionDto : FullAuditedEntityDto<Guid>
    {
        public Guid? TenantId { get; set; }

        public string? Name { get; set; }

        public string? DisplayName { get; set; }

        /// <summary>
        /// Both period dates are nullable, so a subscription can exist with no begin or end date
        /// set.
        /// </summary>
        public DateTime? SubscriptionBeginDateUtc { get; set; }

        public DateTime? SubscriptionEndDateUtc { get; set; }

        public bool IsInTrialPeriod { get; set; }

        public SubscriptionPaymentType PaymentType { get; set; }

        public SubscriptionStatus State { get; set; }

        public bool IsActive { get; set; }

        public decimal? Amount { get; set; }

        public decimal? RefundedAmount { get; set; }

        public string? Remark { get; set; }

        public SubscriptionPaymentStatus? PaymentState { get; set; }

        public bool IsAllowAmountNotEqual { get; set; }

        public string? AmountNotEqualReason { get; set; }

        public decimal? OriginalPaymentAmount { get; set; }

        public decimal? PaymentDiscount { get; set; }

        public decimal? ActualPaymentAmount { get; set; }

        public decimal? PendingRefundAmount { get; set; }

        public DateTime? CompletionTime { get; set; }

        public DateTime? CanceledTime { get; set; }

        public string? Currency { get; set; }

        /// <summary>
        /// SubscriptionType and PaymentType are non-nullable enums. They hold the enum's zero value
        /// when never set, unlike Count and RemainingCount, which stay null.
        /// </summary>
        public SubscriptionType SubscriptionType { get; set; }

        public int? Count { get; set; }

        public int? RemainingCount { get; set; }

        public Guid ResourceId { get; set; }

        /// <summary>
        /// ResourceTypeId is nullable, while ResourceId and AppUserId are not.
        /// </summary>
        public Guid? ResourceTypeId { get; set; }

        public Guid AppUserId { get; set; }

        public IdentityUserDto? Creator { get; set; }

        public IdentityUserDto? Modifier { get; set; }
    }
}
