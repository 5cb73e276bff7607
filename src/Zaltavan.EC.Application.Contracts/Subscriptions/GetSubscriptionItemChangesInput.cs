/*
 * Paged query for change records of subscription items, narrowed to one item by
 * SubscriptionItemId. Three time ranges filter by when a change was made, when the item was
 * planned and when it was replanned. State, reason and remark filter by value.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Subscriptions
{
    public class GetSubscriptionItemChangesInput : PagedAndSortedResultRequestDto
    {
        public string? FilterText { get; set; }

        public DateTime? ChangedTimeMin { get; set; }

        public DateTime? ChangedTimeMax { get; set; }

        public DateTime? PlannedTimeMin { get; set; }

        public DateTime? PlannedTimeMax { get; set; }

        public DateTime? ReplannedTimeMin { get; set; }

        public DateTime? ReplannedTimeMax { get; set; }

        public SubscriptionItemStatus? State { get; set; }

        public SubscriptionItemChangeReason? ChangeReason { get; set; }

        public string? Remark { get; set; }

        public Guid? SubscriptionItemId { get; set; }
    }
}
