/*
 * Stores one dated state record of a subscription, scoped to a tenant and carrying its base
 * class's full audit fields. Both constructors start a record as Subscribed with reason Subscribe,
 * so a caller using an object initializer, as CreateSubscriptionChangeAsync does, overwrites only
 * what differs.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// One entry in a subscription's state history: the state it moved to, why, and when.
    /// </summary>
    public class SubscriptionChange : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        /// <summary>
        /// GetLatestSubscriptionChangeAsync sorts on this first, with CreationTime breaking ties.
        /// </summary>
        public virtual DateTime ChangedTime { get; set; }

        public virtual string? Remark { get; set; }

        public virtual SubscriptionStatus State { get; set; }

        public virtual SubscriptionChangeReason ChangeReason { get; set; }

        public virtual Guid SubscriptionId { get; set; }

        public SubscriptionChange()
        {
            State = SubscriptionStatus.Subscribed;
            ChangeReason = SubscriptionChangeReason.Subscribe;
        }

        public SubscriptionChange(Guid id) : base(id)
        {
            State = SubscriptionStatus.Subscribed;
            ChangeReason = SubscriptionChangeReason.Subscribe;
        }
    }
}
