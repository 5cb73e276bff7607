/*
 * Read model of one payment order, returned by the payment service's get, create and update calls
 * and nested in the navigation-properties DTO. It carries the worked-out figures of an order:
 * amount, period in UTC, and hour and day counts. It also holds the gateway, state, remarks and
 * references, plus the audit fields inherited from FullAuditedEntityDto.
 */
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Identity;

namespace Zaltavan.EC.Payments
{
    public class SubscriptionPaymentDto : FullAuditedEntityDto<Guid>
    {
        public Guid? TenantId { get; set; }

        public string? Number { get; set; }

        public string? Description { get; set; }

        public SubscriptionPaymentGatewayType GatewayType { get; set; }

        public SubscriptionPaymentStatus PaymentState { get; set; }

        public PaymentPeriodType PaymentPeriodType { get; set; }

        public decimal Amount { get; set; }

        /// <summary>
        /// UTC form of the period; the local dates given at creation are exposed separately by
        /// SubscriptionPaymentWithNavigationPropertiesDto.
        /// </summary>
        public DateTime? ResourceBeginDateUtc { get; set; }

        public DateTime? ResourceEndDateUtc { get; set; }

        public int? HourCount { get; set; }

        public int? DayCount { get; set; }

        public string? TransactionNumber { get; set; }

        public string? BillNumber { get; set; }

        public bool IsRecurring { get; set; }

        public Guid? PaymentId { get; set; }

        public DateTime? PaidTime { get; set; }

        public DateTime? CompletionTime { get; set; }

        public DateTime? CanceledTime { get; set; }

        public string? CancellationReason { get; set; }

        public string? Currency { get; set; }

        /// <summary>
        /// A rate, as in SubscriptionPaymentCreateDto: 0.1 means 10 % off.
        /// </summary>
        public decimal Discount { get; set; }

        public decimal ActualAmount { get; set; }

        public decimal? RefundAmount { get; set; }

        public string? CustomerRemark { get; set; }

        public string? StaffRemark { get; set; }

        public ResourcePaymentType ResourcePaymentType { get; set; }

        public double? HourlyCount { get; set; }

        public double? DailyCount { get; set; }

        public double? WeeklyCount { get; set; }

        public double? MonthlyCount { get; set; }

        public double? YearlyCount { get; set; }

        public bool Refundable { get; set; }

        public string? RefundableReason { get; set; }

        /// <summary>
        /// UTC form of the period given up in a postponement.
        /// </summary>
        public DateTime? NegativeResourceBeginDateUtc { get; set; }

        public DateTime? NegativeResourceEndDateUtc { get; set; }

        public int? SubscriptionCount { get; set; }

        public Guid SubscriptionId { get; set; }

        public Guid? ResourceId { get; set; }

        public Guid AppUserId { get; set; }

        /// <summary>
        /// User records for the inherited creator and modifier ids; nullable, so they may be
        /// absent.
        /// </summary>
        public IdentityUserDto? Creator { get; set; }

        public IdentityUserDto? Modifier { get; set; }
    }
}
