/*
 * ISubscriptionsAppService returns this from GetListAsync pages and from
 * GetWithNavigationPropertiesAsync. Each decimal amount has a string member with the same stem
 * ending in String. Day counts are nullable doubles, and some have a matching Remark string.
 */
using System;
using Volo.Abp.Identity;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A subscription with its resource, resource type and user, and the payment figures the service computes
    /// (amounts with their currency strings, day counts, the current window and the refundable amount).
    /// </summary>
    public class SubscriptionWithNavigationPropertiesDto
    {
        public SubscriptionDto Subscription { get; set; } = null!;

        public ResourceDto? Resource { get; set; }

        public ResourceTypeDto? ResourceType { get; set; }

        public IdentityUserDto? AppUser { get; set; }

        /// <summary>
        /// These dates are separate from SubscriptionBeginDateUtc and SubscriptionEndDateUtc inside
        /// Subscription, so the two pairs can hold different values.
        /// </summary>
        public DateTime? SubscriptionBeginDate { get; set; }

        public DateTime? SubscriptionEndDate { get; set; }

        public decimal TotalPaymentAmount { get; set; }

        public string? TotalPaymentAmountString { get; set; }

        public double? TotalValidDays { get; set; }

        public decimal CumulativePaymentAmount { get; set; }

        public string? CumulativePaymentAmountString { get; set; }

        /// <summary>
        /// CumulativePaymentValidItems is a nullable double, like the day counts, not an int count.
        /// </summary>
        public double? CumulativePaymentValidItems { get; set; }

        /// <summary>
        /// The window dates match the CurrentCumulativePaymentBeginDate and
        /// CurrentCumulativePaymentEndDate members of GetSubscriptionsInput.
        /// </summary>
        public DateTime? CurrentCumulativePaymentBeginDate { get; set; }

        public DateTime? CurrentCumulativePaymentEndDate { get; set; }

        public double? CurrentCumulativePaymentSpanDays { get; set; }

        public decimal CurrentCumulativePaymentAmount { get; set; }

        public string? CurrentCumulativePaymentAmountString { get; set; }

        public double? CurrentCumulativePaymentValidDays { get; set; }

        public string? CurrentCumulativePaymentValidDaysRemark { get; set; }

        public double? CurrentCumulativePaymentRefundableDays { get; set; }

        public string? CurrentCumulativePaymentRefundableDaysRemark { get; set; }

        /// <summary>
        /// The BySubscriptionItems members repeat the current-window amount, amount string, valid
        /// days, refundable days and their remarks. They form a second, separate set of figures of
        /// the same types.
        /// </summary>
        public decimal CurrentCumulativePaymentAmountBySubscriptionItems { get; set; }

        public string? CurrentCumulativePaymentAmountStringBySubscriptionItems { get; set; }

        public double? CurrentCumulativePaymentValidDaysBySubscriptionItems { get; set; }

        public string? CurrentCumulativePaymentValidDaysRemarkBySubscriptionItems { get; set; }

        public double? CurrentCumulativePaymentRefundableDaysBySubscriptionItems { get; set; }

        public string? CurrentCumulativePaymentRefundableDaysRemarkBySubscriptionItems { get; set; }

        /// <summary>
        /// CurrentResourceDailyPrice is nullable, unlike the other decimal amounts here, which read
        /// 0 when never set.
        /// </summary>
        public decimal? CurrentResourceDailyPrice { get; set; }

        public decimal SubscriptionRefundableAmount { get; set; }

        public string? SubscriptionRefundableAmountString { get; set; }
    }
}
