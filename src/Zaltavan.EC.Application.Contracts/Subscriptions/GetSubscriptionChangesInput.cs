/*
 * Paged query for a subscription's change history, filtered by one SubscriptionId, a ChangedTime
 * range, state, change reason or remark text.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Subscriptions
{
    public class GetSubscriptionChangesInput : PagedAndSortedResultRequestDto
    {
        public string? FilterText { get; set; }

        public DateTime? ChangedTimeMin { get; set; }

        public DateTime? ChangedTimeMax { get; set; }

        public string? Remark { get; set; }

        public SubscriptionStatus? State { get; set; }

        public SubscriptionChangeReason? ChangeReason { get; set; }

        public Guid? SubscriptionId { get; set; }
    }
}
