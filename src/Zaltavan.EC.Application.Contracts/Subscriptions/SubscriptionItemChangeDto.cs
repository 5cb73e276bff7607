/*
 * Output for one status change of a subscription item, with ABP's full audit fields. PlannedTime
 * and ReplannedTime are both nullable, so either may be absent on a given change.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionItemChangeDto : FullAuditedEntityDto<Guid>
    {
        public Guid SubscriptionItemId { get; set; }

        public DateTime ChangedTime { get; set; }

        public SubscriptionItemStatus State { get; set; }

        public SubscriptionItemChangeReason ChangeReason { get; set; }

        public DateTime? PlannedTime { get; set; }

        public DateTime? ReplannedTime { get; set; }

        public string? Remark { get; set; }
    }
}
