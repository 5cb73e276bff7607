/*
 * Holds the query for listing subscriptions. ISubscriptionsAppService takes this same type in
 * GetListAsync and in GetListToExcelAsync. It adds filters to ABP's SkipCount, MaxResultCount and
 * Sorting. Every filter is nullable, and each Min and Max pair bounds one SubscriptionDto field of
 * the same type, such as Amount, CompletionTime or RemainingCount. The two current cumulative
 * payment dates at the end are not SubscriptionDto fields. They match the members of the same
 * names on SubscriptionWithNavigationPropertiesDto.
 */
using System;
using Volo.Abp.Application.Dtos;
using Zaltavan.EC.Payments;

namespace Zaltavan.EC.Subscriptions
{
    public class GetSubscriptionsInput : PagedAndSortedResultRequestDto
    {
        public string? FilterText { get; set; }

        public string? Name { get; set; }

        public string? DisplayName { get; set; }

        public DateTime? SubscriptionBeginDateUtcMin { get; set; }

        public DateTime? SubscriptionBeginDateUtcMax { get; set; }

        public DateTime? SubscriptionEndDateUtcMin { get; set; }

        public DateTime? SubscriptionEndDateUtcMax { get; set; }

        public bool? IsInTrialPeriod { get; set; }

        public SubscriptionPaymentType? PaymentType { get; set; }

        public SubscriptionStatus? State { get; set; }

        public bool? IsActive { get; set; }

        public decimal? AmountMin { get; set; }

        public decimal? AmountMax { get; set; }

        public decimal? RefundedAmountMin { get; set; }

        public decimal? RefundedAmountMax { get; set; }

        public string? Remark { get; set; }

        public SubscriptionPaymentStatus? PaymentState { get; set; }

        /// <summary>
        /// IsAllowAmountNotEqual is a nullable bool, so null leaves it unset, while true or false
        /// ask for one value. AmountNotEqualReason is a text filter on the reason stored with it.
        /// </summary>
        public bool? IsAllowAmountNotEqual { get; set; }

        public string? AmountNotEqualReason { get; set; }

        public decimal? OriginalPaymentAmountMin { get; set; }

        public decimal? OriginalPaymentAmountMax { get; set; }

        public decimal? PaymentDiscountMin { get; set; }

        public decimal? PaymentDiscountMax { get; set; }

        public decimal? ActualPaymentAmountMin { get; set; }

        public decimal? ActualPaymentAmountMax { get; set; }

        public decimal? PendingRefundAmountMin { get; set; }

        public decimal? PendingRefundAmountMax { get; set; }

        public DateTime? CompletionTimeMin { get; set; }

        public DateTime? CompletionTimeMax { get; set; }

        public DateTime? CanceledTimeMin { get; set; }

        public DateTime? CanceledTimeMax { get; set; }

        public string? Currency { get; set; }

        public SubscriptionType? SubscriptionType { get; set; }

        /// <summary>
        /// Count and RemainingCount bounds are int, matching the nullable int Count and
        /// RemainingCount on SubscriptionDto.
        /// </summary>
        public int? CountMin { get; set; }

        public int? CountMax { get; set; }

        public int? RemainingCountMin { get; set; }

        public int? RemainingCountMax { get; set; }

        /// <summary>
        /// These ids take Guids of the kind the resource, resource type and user lookups on
        /// ISubscriptionsAppService return. The resource type lookup returns nullable Guids,
        /// matching the nullable ResourceTypeId on SubscriptionDto.
        /// </summary>
        public Guid? ResourceId { get; set; }

        public Guid? ResourceTypeId { get; set; }

        public Guid? AppUserId { get; set; }

        /// <summary>Start of the window for the current cumulative payment (default: tomorrow).</summary>
        public DateTime? CurrentCumulativePaymentBeginDate { get; set; }

        /// <summary>Last day of the window for the current cumulative payment (default: today).</summary>
        public DateTime? CurrentCumulativePaymentEndDate { get; set; }
    }
}
