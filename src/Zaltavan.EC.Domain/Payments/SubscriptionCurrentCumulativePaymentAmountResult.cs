/*
 * Holds the figures for one date window: the window, the daily price and day totals, then one
 * group computed from payments and one computed from items.
 */
using System;

namespace Zaltavan.EC.Payments
{
    /// <summary>What a subscription's payments buy within a date window, computed from the payments and from the items.</summary>
    public class SubscriptionCurrentCumulativePaymentAmountResult
    {
        public DateTime? BeginDate { get; set; }
        public DateTime? EndDate { get; set; }
        public decimal? ResourceDailyPrice { get; set; }

        public int TotalValidDays { get; set; }
        public int CumulativeValidDays { get; set; }

        public decimal Amount { get; set; }
        public int SpanDays { get; set; }
        public int ValidDays { get; set; }
        public string? ValidDaysRemark { get; set; }
        public int RefundableDays { get; set; }
        public string? RefundableDaysRemark { get; set; }

        /// <summary>
        /// This group mirrors Amount, ValidDays, RefundableDays and their remarks, but is computed
        /// from the items. Only this group carries a refundable amount.
        /// </summary>
        public decimal AmountBySubscriptionItems { get; set; }
        public int ValidDaysBySubscriptionItems { get; set; }
        public string? ValidDaysRemarkBySubscriptionItems { get; set; }
        public int RefundableDaysBySubscriptionItems { get; set; }
        public string? RefundableDaysRemarkBySubscriptionItems { get; set; }
        public decimal RefundableAmountBySubscriptionItems { get; set; }
    }
}
