/*
 * Output for one subscription change. FullAuditedEntityDto adds the Guid Id and the creation,
 * modification and deletion audit fields. TenantId is null for host-side data under ABP
 * multi-tenancy.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionChangeDto : FullAuditedEntityDto<Guid>
    {
        public Guid? TenantId { get; set; }

        public DateTime ChangedTime { get; set; }

        public string? Remark { get; set; }

        public SubscriptionStatus State { get; set; }

        public SubscriptionChangeReason ChangeReason { get; set; }

        public Guid SubscriptionId { get; set; }
    }
}
