/*
 * Paged query for observer records of subscription items. It filters by observer and consumer ids,
 * the principal and assistant flags, attendance, start and end time ranges, and commission.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Subscriptions
{
    public class GetSubscriptionItemObserversInput : PagedAndSortedResultRequestDto
    {
        public string? FilterText { get; set; }

        public Guid? ObserverId { get; set; }

        public DateTime? AttendedDateTimeMin { get; set; }

        public DateTime? AttendedDateTimeMax { get; set; }

        public bool? IsPrincipal { get; set; }

        public bool? IsAssistant { get; set; }

        public Guid? ConsumerId { get; set; }

        public DateTime? StartTimeMin { get; set; }

        public DateTime? StartTimeMax { get; set; }

        public DateTime? EndTimeMin { get; set; }

        public DateTime? EndTimeMax { get; set; }

        /// <summary>
        /// A decimal bound on the raw commission value; CommissionByPercentage is a separate flag
        /// filter.
        /// </summary>
        public decimal? CommissionMin { get; set; }

        public decimal? CommissionMax { get; set; }

        public bool? CommissionByPercentage { get; set; }

        /// <summary>
        /// SubscriptionPaymentId, SubscriptionId, ResourceId and SubscriptionItemId each pin one
        /// related record.
        /// </summary>
        public Guid? SubscriptionPaymentId { get; set; }

        public Guid? SubscriptionId { get; set; }

        public Guid? ResourceId { get; set; }

        public string? Remark { get; set; }

        public Guid? SubscriptionItemId { get; set; }
    }
}
