/*
 * Records one dated change of a subscription item's status with a reason, optional planned and
 * replanned times and an optional remark. It is tenant-scoped and fully audited.
 * SubscriptionItemChangeManager builds it through the full constructor and rewrites every field on
 * update.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A recorded change of a subscription item's state (for example an undone consumption).
    /// </summary>
    public class SubscriptionItemChange : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        /// <summary>
        /// Only the item's id is kept; no navigation object is held.
        /// </summary>
        public virtual Guid SubscriptionItemId { get; set; }

        public virtual DateTime ChangedTime { get; set; }

        public virtual SubscriptionItemStatus State { get; set; }

        public virtual SubscriptionItemChangeReason ChangeReason { get; set; }

        public virtual DateTime? PlannedTime { get; set; }

        public virtual DateTime? ReplannedTime { get; set; }

        public virtual string? Remark { get; set; }

        public SubscriptionItemChange()
        {
        }

        /// <summary>
        /// The last three arguments default to null, so a plain status change needs only the item,
        /// the time, the state and the reason.
        /// </summary>
        public SubscriptionItemChange(
            Guid id,
            Guid subscriptionItemId,
            DateTime changedTime,
            SubscriptionItemStatus state,
            SubscriptionItemChangeReason changeReason,
            DateTime? plannedTime = null,
            DateTime? replannedTime = null,
            string? remark = null)
            : base(id)
        {
            SubscriptionItemId = subscriptionItemId;
            ChangedTime = changedTime;
            State = state;
            ChangeReason = changeReason;
            PlannedTime = plannedTime;
            ReplannedTime = replannedTime;
            Remark = remark;
        }
    }
}
