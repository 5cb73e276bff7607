/*
 * Filter set for the payment export that mirrors SubscriptionPaymentDto field by field. Text, enum
 * and flag fields take a single value. Each numeric and date field takes a Min/Max pair, and
 * either end of a pair may be left null. Nullable enums and bools let a caller leave a filter
 * unset instead of forcing a value.
 */
using System;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// The filters of the payment export and the download token from GetDownloadTokenAsync.
    /// </summary>
    public class SubscriptionPaymentExcelDownloadDto
    {
        /// <summary>
        /// The null! initializer only silences the nullable warning; the property is null until the
        /// caller sets it.
        /// </summary>
        public string DownloadToken { get; set; } = null!;

        /// <summary>
        /// Free text, kept apart from the per-field text filters below.
        /// </summary>
        public string? FilterText { get; set; }

        public string? Number { get; set; }

        public string? Description { get; set; }

        public SubscriptionPaymentGatewayType? GatewayType { get; set; }

        public SubscriptionPaymentStatus? PaymentState { get; set; }

        public PaymentPeriodType? PaymentPeriodType { get; set; }

        public decimal? AmountMin { get; set; }

        public decimal? AmountMax { get; set; }

        /// <summary>
        /// Date bounds follow the Utc fields of SubscriptionPaymentDto, not the local dates of the
        /// create DTO.
        /// </summary>
        public DateTime? ResourceBeginDateUtcMin { get; set; }

        public DateTime? ResourceBeginDateUtcMax { get; set; }

        public DateTime? ResourceEndDateUtcMin { get; set; }

        public DateTime? ResourceEndDateUtcMax { get; set; }

        /// <summary>
        /// Whole-number bounds here, while the HourlyCount to YearlyCount bounds further down are
        /// double, matching the types in SubscriptionPaymentDto.
        /// </summary>
        public int? HourCountMin { get; set; }

        public int? HourCountMax { get; set; }

        public int? DayCountMin { get; set; }

        public int? DayCountMax { get; set; }

        public string? TransactionNumber { get; set; }

        public string? BillNumber { get; set; }

        /// <summary>
        /// Nullable so that true, false and unset are three distinct choices.
        /// </summary>
        public bool? IsRecurring { get; set; }

        public Guid? PaymentId { get; set; }

        public DateTime? PaidTimeMin { get; set; }

        public DateTime? PaidTimeMax { get; set; }

        public DateTime? CompletionTimeMin { get; set; }

        public DateTime? CompletionTimeMax { get; set; }

        public DateTime? CanceledTimeMin { get; set; }

        public DateTime? CanceledTimeMax { get; set; }

        public string? CancellationReason { get; set; }

        public string? Currency { get; set; }

        public decimal? DiscountMin { get; set; }

        public decimal? DiscountMax { get; set; }

        public decimal? ActualAmountMin { get; set; }

        public decimal? ActualAmountMax { get; set; }

        public decimal? RefundAmountMin { get; set; }

        public decimal? RefundAmountMax { get; set; }

        public string? CustomerRemark { get; set; }

        public string? StaffRemark { get; set; }

        /// <summary>
        /// A single enum value, not a range; null leaves the filter unset.
        /// </summary>
        public ResourcePaymentType? ResourcePaymentType { get; set; }

        public double? HourlyCountMin { get; set; }

        public double? HourlyCountMax { get; set; }

        public double? DailyCountMin { get; set; }

        public double? DailyCountMax { get; set; }

        public double? WeeklyCountMin { get; set; }

        public double? WeeklyCountMax { get; set; }

        public double? MonthlyCountMin { get; set; }

        public double? MonthlyCountMax { get; set; }

        public double? YearlyCountMin { get; set; }

        public double? YearlyCountMax { get; set; }

        public bool? Refundable { get; set; }

        public string? RefundableReason { get; set; }

        /// <summary>
        /// Bounds on the UTC period given up in a postponement.
        /// </summary>
        public DateTime? NegativeResourceBeginDateUtcMin { get; set; }

        public DateTime? NegativeResourceBeginDateUtcMax { get; set; }

        public DateTime? NegativeResourceEndDateUtcMin { get; set; }

        public DateTime? NegativeResourceEndDateUtcMax { get; set; }

        /// <summary>
        /// Bounds on the sessions bought for count-based subscriptions.
        /// </summary>
        public int? SubscriptionCountMin { get; set; }

        public int? SubscriptionCountMax { get; set; }
    }
}
