using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Changes to a subscription. The dates are local dates and change only when IsAllowModifySubscriptionDate
    /// is set and the user may modify subscription dates; ChangeReason and ChangeRemark go to the change history.
    /// </summary>
    public class SubscriptionUpdateDto
    {
        public Guid ResourceId { get; set; }

        public Guid AppUserId { get; set; }

        public bool IsInTrialPeriod { get; set; }

        public bool IsActive { get; set; }

        public SubscriptionStatus State { get; set; } = SubscriptionStatus.Subscribed;

        public bool IsAllowModifySubscriptionDate { get; set; }

        public DateTime? SubscriptionBeginDate { get; set; }

        public DateTime? SubscriptionEndDate { get; set; }

        public bool IsAllowAmountNotEqual { get; set; }

        public decimal? Amount { get; set; }

        public string? AmountNotEqualReason { get; set; }

        public string? Remark { get; set; }

        public SubscriptionType SubscriptionType { get; set; }

        public int? Count { get; set; }

        public int? RemainingCount { get; set; }

        public SubscriptionChangeReason ChangeReason { get; set; } = SubscriptionChangeReason.Subscribe;

        public string? ChangeRemark { get; set; }
    }
}
