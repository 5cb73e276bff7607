using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;
using Zaltavan.EC.Payments;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A user's subscription to a resource: its state, its subscribed period (UTC) or its counts, and its amounts.
    /// </summary>
    public class Subscription : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual string? Name { get; set; }

        public virtual string? DisplayName { get; set; }

        public virtual DateTime? SubscriptionBeginDateUtc { get; set; }

        public virtual DateTime? SubscriptionEndDateUtc { get; set; }

        public virtual bool IsInTrialPeriod { get; set; }

        public virtual SubscriptionPaymentType PaymentType { get; set; }

        public virtual SubscriptionStatus State { get; set; }

        public virtual bool IsActive { get; set; }

        public virtual decimal? Amount { get; set; }

        public virtual decimal? RefundedAmount { get; set; }

        public virtual string? Remark { get; set; }

        public virtual SubscriptionPaymentStatus? PaymentState { get; set; }

        public virtual bool IsAllowAmountNotEqual { get; set; }

        public virtual string? AmountNotEqualReason { get; set; }

        public virtual decimal? OriginalPaymentAmount { get; set; }

        public virtual decimal? PaymentDiscount { get; set; }

        public virtual decimal? ActualPaymentAmount { get; set; }

        public virtual decimal? PendingRefundAmount { get; set; }

        public virtual DateTime? CompletionTime { get; set; }

        public virtual DateTime? CanceledTime { get; set; }

        public virtual string? Currency { get; set; }

        public virtual SubscriptionType SubscriptionType { get; set; }

        /// <summary>Sessions bought so far (count-based subscriptions).</summary>
        public virtual int? Count { get; set; }

        /// <summary>Sessions not yet consumed (count-based subscriptions).</summary>
        public virtual int? RemainingCount { get; set; }

        public virtual Guid ResourceId { get; set; }

        public virtual Guid? ResourceTypeId { get; set; }

        public virtual Guid AppUserId { get; set; }

        public Subscription()
        {
            State = SubscriptionStatus.Subscribed;
            IsActive = true;
        }

        public Subscription(Guid id) : base(id)
        {
            State = SubscriptionStatus.Subscribed;
            IsActive = true;
        }

        /// <summary>
        /// True when the subscription has an end date that lies before now (UTC); no end date means not ended.
        /// </summary>
        public virtual bool IsSubscriptionEnded(DateTime? utcNow = null)
        {
            return SubscriptionEndDateUtc.HasValue && SubscriptionEndDateUtc.Value < (utcNow ?? DateTime.UtcNow);
        }

        /// <summary>
        /// Whole days from now (UTC) to the subscription end; negative once ended, 0 without an end date.
        /// </summary>
        public virtual int CalculateRemainingDayCount(DateTime? utcNow = null)
        {
            return SubscriptionEndDateUtc.HasValue
                ? (SubscriptionEndDateUtc.Value - (utcNow ?? DateTime.UtcNow)).Days
                : 0;
        }
    }
}
