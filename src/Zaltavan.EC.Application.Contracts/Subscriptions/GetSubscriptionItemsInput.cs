/*
 * Holds the query for listing subscription items. It extends ABP's PagedAndSortedResultRequestDto,
 * which supplies SkipCount, MaxResultCount and Sorting, and adds filters that are all nullable, so
 * a caller can leave any of them unset. ISubscriptionItemsAppService takes this same type in both
 * GetListAsync and GetSummaryAsync, so a filter added here reaches both calls. Members ending in
 * Min and Max come in pairs. Each pair covers one SubscriptionItemDto field of the same type, such
 * as PlannedDateTime or Price.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Subscriptions
{
    public class GetSubscriptionItemsInput : PagedAndSortedResultRequestDto
    {
        /// <summary>
        /// FilterText has no SubscriptionItemDto field of that name. It stands apart from the
        /// per-field text members such as Name, Location and Description.
        /// </summary>
        public string? FilterText { get; set; }

        public string? Name { get; set; }

        public Guid? ConsumerId { get; set; }

        public SubscriptionItemStatus? State { get; set; }

        public SubscriptionConsumingMode? ConsumingMode { get; set; }

        public DateTime? PlannedDateTimeMin { get; set; }

        public DateTime? PlannedDateTimeMax { get; set; }

        public DateTime? ConsumedDateTimeMin { get; set; }

        public DateTime? ConsumedDateTimeMax { get; set; }

        /// <summary>
        /// The RemindTimeSpan bounds are long, not TimeSpan, to match the long RemindTimeSpan on
        /// SubscriptionItemDto.
        /// </summary>
        public long? RemindTimeSpanMin { get; set; }

        public long? RemindTimeSpanMax { get; set; }

        public DateTime? StartTimeMin { get; set; }

        public DateTime? StartTimeMax { get; set; }

        public DateTime? EndTimeMin { get; set; }

        public DateTime? EndTimeMax { get; set; }

        /// <summary>
        /// Nullable bools give three choices: null leaves the flag unset, and true or false ask for
        /// that value.
        /// </summary>
        public bool? IsAllDayEvent { get; set; }

        public string? Location { get; set; }

        public string? Description { get; set; }

        public string? Group { get; set; }

        public decimal? OriginalPriceMin { get; set; }

        public decimal? OriginalPriceMax { get; set; }

        public decimal? PriceMin { get; set; }

        public decimal? PriceMax { get; set; }

        public string? Title { get; set; }

        public string? Url { get; set; }

        /// <summary>
        /// StartTimeStr and EndTimeStr are plain string members. They sit beside the StartTime and
        /// EndTime ranges and match the string fields of the same names on SubscriptionItemDto.
        /// </summary>
        public string? StartTimeStr { get; set; }

        public string? EndTimeStr { get; set; }

        public string? ClassNames { get; set; }

        public bool? Editable { get; set; }

        public bool? StartEditable { get; set; }

        public bool? DurationEditable { get; set; }

        public bool? ResourceEditable { get; set; }

        public bool? Refundable { get; set; }

        public DateTime? BelongDateMin { get; set; }

        public DateTime? BelongDateMax { get; set; }

        public DateTime? NegativeBelongDateMin { get; set; }

        public DateTime? NegativeBelongDateMax { get; set; }

        public decimal? InitialPriceMin { get; set; }

        public decimal? InitialPriceMax { get; set; }

        public decimal? AmountMin { get; set; }

        public decimal? AmountMax { get; set; }

        public decimal? RefundAmountMin { get; set; }

        public decimal? RefundAmountMax { get; set; }

        public decimal? ConsumedAmountMin { get; set; }

        public decimal? ConsumedAmountMax { get; set; }

        /// <summary>
        /// The property has the same name as its enum type, which C# allows. Inside this class the
        /// name can refer to either one.
        /// </summary>
        public SubscriptionItemType? SubscriptionItemType { get; set; }

        public DateTime? ValidDateMin { get; set; }

        public DateTime? ValidDateMax { get; set; }

        /// <summary>
        /// These Guid members match the foreign keys on SubscriptionItemDto. There, SubscriptionId
        /// is non-nullable; here it can be left unset.
        /// </summary>
        public Guid? SubscriptionId { get; set; }

        public Guid? SubscriptionPaymentId { get; set; }

        public Guid? ResourceId { get; set; }

        public Guid? ResourceCategoryId { get; set; }

        public Guid? ResourceTypeId { get; set; }
    }
}
