using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A new subscription. Name, DisplayName, ResourceTypeId, SubscriptionType and (unless
    /// IsAllowAmountNotEqual) Amount are taken from the resource and the user; the period is set by payments.
    /// </summary>
    public class SubscriptionCreateDto
    {
        public Guid ResourceId { get; set; }

        public Guid AppUserId { get; set; }

        public bool IsInTrialPeriod { get; set; }

        public bool IsActive { get; set; } = true;

        public SubscriptionStatus State { get; set; } = SubscriptionStatus.Subscribed;

        public bool IsAllowAmountNotEqual { get; set; }

        public decimal? Amount { get; set; }

        public string? AmountNotEqualReason { get; set; }

        public string? Remark { get; set; }

        public int? Count { get; set; }

        public int? RemainingCount { get; set; }
    }
}
