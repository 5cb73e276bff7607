using System;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// A new payment order. The amount, the covered period (local dates; ResourceEndDate is the last day)
    /// and the day count are worked out from the period type, the counts or the customized price and dates.
    /// Discount is a rate (0.1 is 10 % off).
    /// </summary>
    public class SubscriptionPaymentCreateDto
    {
        public Guid SubscriptionId { get; set; }

        public Guid AppUserId { get; set; }

        /// <summary>The resource bought (for an upgrade, the target resource).</summary>
        public Guid? ResourceId { get; set; }

        public SubscriptionPaymentGatewayType GatewayType { get; set; }

        public PaymentPeriodType PaymentPeriodType { get; set; }

        public ResourcePaymentType ResourcePaymentType { get; set; }

        /// <summary>The price of a Customized payment (negative for a rollback).</summary>
        public decimal? CustomizedPrice { get; set; }

        public DateTime? ResourceBeginDate { get; set; }

        public DateTime? ResourceEndDate { get; set; }

        /// <summary>Days added after ResourceEndDate, or after the begin date when there is no end date.</summary>
        public int? ExtendDayCount { get; set; }

        /// <summary>First day given up for the new days (a postponement).</summary>
        public DateTime? NegativeResourceBeginDate { get; set; }

        public DateTime? NegativeResourceEndDate { get; set; }

        public bool RecurringPaymentEnabled { get; set; }

        public double? HourlyCount { get; set; }

        public double? DailyCount { get; set; }

        public double? WeeklyCount { get; set; }

        public double? MonthlyCount { get; set; }

        public double? YearlyCount { get; set; }

        /// <summary>Sessions bought (count-based subscriptions).</summary>
        public int? SubscriptionCount { get; set; }

        public decimal Discount { get; set; }

        public bool Refundable { get; set; }

        public string? RefundableReason { get; set; }

        /// <summary>A note added to the generated description.</summary>
        public string? Description { get; set; }

        public string? Currency { get; set; }

        public string? TransactionNumber { get; set; }

        public string? BillNumber { get; set; }

        public string? CustomerRemark { get; set; }

        public string? StaffRemark { get; set; }
    }
}
