/*
 * Stores one staff attendance on a subscription item: who attended, when, in which role and for
 * which consumer. It holds a commission and a flag saying whether that commission is a percentage.
 * It also carries optional ids of the payment, subscription and resource, plus a remark. The
 * record is tenant-scoped and fully audited, and SubscriptionItemObserverManager creates and
 * rewrites it.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// A staff member who attended a consumed subscription item (principal or assistant), with the commission earned.
    /// </summary>
    public class SubscriptionItemObserver : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual Guid SubscriptionItemId { get; set; }

        public virtual Guid ObserverId { get; set; }

        public virtual DateTime AttendedDateTime { get; set; }

        /// <summary>
        /// IsPrincipal and IsAssistant are independent, and nothing here stops both or neither from
        /// being true.
        /// </summary>
        public virtual bool IsPrincipal { get; set; }

        public virtual bool IsAssistant { get; set; }

        public virtual Guid ConsumerId { get; set; }

        public virtual bool CommissionByPercentage { get; set; }

        public virtual DateTime? StartTime { get; set; }

        public virtual DateTime? EndTime { get; set; }

        /// <summary>
        /// Stored as given and may be null. CommissionByPercentage tells whether it reads as a
        /// percentage or as an amount.
        /// </summary>
        public virtual decimal? Commission { get; set; }

        public virtual Guid? SubscriptionPaymentId { get; set; }

        public virtual Guid? SubscriptionId { get; set; }

        public virtual Guid? ResourceId { get; set; }

        public virtual string? Remark { get; set; }

        public SubscriptionItemObserver()
        {
        }

        /// <summary>
        /// Only the first eight arguments are required. The times, commission, linked ids and
        /// remark default to null.
        /// </summary>
        public SubscriptionItemObserver(
            Guid id,
            Guid subscriptionItemId,
            Guid observerId,
            DateTime attendedDateTime,
            bool isPrincipal,
            bool isAssistant,
            Guid consumerId,
            bool commissionByPercentage,
            DateTime? startTime = null,
            DateTime? endTime = null,
            decimal? commission = null,
            Guid? subscriptionPaymentId = null,
            Guid? subscriptionId = null,
            Guid? resourceId = null,
            string? remark = null)
            : base(id)
        {
            SubscriptionItemId = subscriptionItemId;
            ObserverId = observerId;
            AttendedDateTime = attendedDateTime;
            IsPrincipal = isPrincipal;
            IsAssistant = isAssistant;
            ConsumerId = consumerId;
            CommissionByPercentage = commissionByPercentage;
            StartTime = startTime;
            EndTime = endTime;
            Commission = commission;
            SubscriptionPaymentId = subscriptionPaymentId;
            SubscriptionId = subscriptionId;
            ResourceId = resourceId;
            Remark = remark;
        }
    }
}
