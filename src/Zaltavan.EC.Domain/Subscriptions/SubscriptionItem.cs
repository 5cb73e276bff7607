/*
 * Holds one consumable unit of a subscription, with its status, times and money fields. It links
 * to the subscription and the consuming user, and optionally to the payment that produced it and
 * to a resource, category and type. It also carries edit flags and display strings that the
 * managers shown here copy without interpreting. SubscriptionItemManager creates rows through the
 * full constructor and overwrites every field on update. It changes state, times and amounts
 * through ConsumeAsync.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// One consumable unit that a subscription payment generates: a day (AllDay) or a session.
    /// </summary>
    public class SubscriptionItem : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual Guid SubscriptionId { get; set; }

        /// <summary>
        /// Null for an item that no payment produced. IsExistingAsync matches on this value, so
        /// such an item never counts as a payment's item.
        /// </summary>
        public virtual Guid? SubscriptionPaymentId { get; set; }

        public virtual Guid? ResourceId { get; set; }

        public virtual Guid? ResourceCategoryId { get; set; }

        public virtual Guid? ResourceTypeId { get; set; }

        public virtual Guid ConsumerId { get; set; }

        /// <summary>
        /// Changed by UpdateAsync or ConsumeAsync. ConsumeAsync refuses to move a Refunded, Voided
        /// or Canceled item to Consumed.
        /// </summary>
        public virtual SubscriptionItemStatus State { get; set; }

        public virtual SubscriptionConsumingMode ConsumingMode { get; set; }

        public virtual long RemindTimeSpan { get; set; }

        public virtual bool IsAllDayEvent { get; set; }

        public virtual bool Editable { get; set; }

        public virtual bool StartEditable { get; set; }

        public virtual bool DurationEditable { get; set; }

        public virtual bool ResourceEditable { get; set; }

        /// <summary>
        /// Set to false when the item is consumed. Leaving Consumed does not set it back to true.
        /// </summary>
        public virtual bool Refundable { get; set; }

        public virtual SubscriptionItemType SubscriptionItemType { get; set; }

        public virtual string Name { get; set; }

        public virtual DateTime? PlannedDateTime { get; set; }

        /// <summary>
        /// Filled by ConsumeAsync with the given time, or the current UTC time if none is given. It
        /// is set back to null when the item leaves Consumed.
        /// </summary>
        public virtual DateTime? ConsumedDateTime { get; set; }

        /// <summary>
        /// When an item is consumed without a start, this keeps its stored value or falls back to
        /// ConsumedDateTime. EndTime then falls back to StartTime, so a bare consumption gives a
        /// zero-length span.
        /// </summary>
        public virtual DateTime? StartTime { get; set; }

        public virtual DateTime? EndTime { get; set; }

        public virtual string? Location { get; set; }

        public virtual string? Description { get; set; }

        public virtual string? Group { get; set; }

        public virtual decimal? OriginalPrice { get; set; }

        /// <summary>
        /// Becomes the consumed amount when NegativeBelongDate is set. ConsumeAsync keeps the
        /// stored value when passed null.
        /// </summary>
        public virtual decimal? Price { get; set; }

        public virtual string? Title { get; set; }

        public virtual string? Url { get; set; }

        public virtual string? StartTimeStr { get; set; }

        public virtual string? EndTimeStr { get; set; }

        public virtual string? ClassNames { get; set; }

        public virtual DateTime? BelongDate { get; set; }

        /// <summary>
        /// When this is non-null, ConsumeAsync books Price instead of Amount as ConsumedAmount.
        /// </summary>
        public virtual DateTime? NegativeBelongDate { get; set; }

        public virtual decimal? InitialPrice { get; set; }

        public virtual decimal? Amount { get; set; }

        public virtual decimal? RefundAmount { get; set; }

        /// <summary>
        /// Derived on consumption. Example: Amount 100 and Price 80 give 80 when NegativeBelongDate
        /// is set, and 100 otherwise. It is null again once the item leaves Consumed.
        /// </summary>
        public virtual decimal? ConsumedAmount { get; set; }

        public virtual DateTime? ValidDate { get; set; }

        /// <summary>
        /// Leaves the id to the base class and every field at its default value, so State holds the
        /// enum's default.
        /// </summary>
        public SubscriptionItem()
        {
        }

        /// <summary>
        /// Parameters 23-25 are named remark1, remark2 and remark3 (SubscriptionPaymentsAppService passes them by those names);
        /// they fill Location, Description and Group.
        /// </summary>
        public SubscriptionItem(
            Guid id,
            Guid subscriptionId,
            Guid? subscriptionPaymentId,
            Guid? resourceId,
            Guid? resourceCategoryId,
            Guid? resourceTypeId,
            Guid consumerId,
            SubscriptionItemStatus state,
            SubscriptionConsumingMode consumingMode,
            long remindTimeSpan,
            bool isAllDayEvent,
            bool editable,
            bool startEditable,
            bool durationEditable,
            bool resourceEditable,
            bool refundable,
            SubscriptionItemType subscriptionItemType,
            string name,
            DateTime? plannedDateTime,
            DateTime? consumedDateTime,
            DateTime? startTime,
            DateTime? endTime,
            string? remark1,
            string? remark2,
            string? remark3,
            decimal? originalPrice,
            decimal? price,
            string? title,
            string? url,
            string? startTimeStr,
            string? endTimeStr,
            string? classNames,
            DateTime? belongDate,
            DateTime? negativeBelongDate,
            decimal? initialPrice,
            decimal? amount,
            decimal? refundAmount,
            decimal? consumedAmount,
            DateTime? validDate)
            : base(id)
        {
            SubscriptionId = subscriptionId;
            SubscriptionPaymentId = subscriptionPaymentId;
            ResourceId = resourceId;
            ResourceCategoryId = resourceCategoryId;
            ResourceTypeId = resourceTypeId;
            ConsumerId = consumerId;
            State = state;
            ConsumingMode = consumingMode;
            RemindTimeSpan = remindTimeSpan;
            IsAllDayEvent = isAllDayEvent;
            Editable = editable;
            StartEditable = startEditable;
            DurationEditable = durationEditable;
            ResourceEditable = resourceEditable;
            Refundable = refundable;
            SubscriptionItemType = subscriptionItemType;
            Name = name;
            PlannedDateTime = plannedDateTime;
            ConsumedDateTime = consumedDateTime;
            StartTime = startTime;
            EndTime = endTime;
            Location = remark1;
            Description = remark2;
            Group = remark3;
            OriginalPrice = originalPrice;
            Price = price;
            Title = title;
            Url = url;
            StartTimeStr = startTimeStr;
            EndTimeStr = endTimeStr;
            ClassNames = classNames;
            BelongDate = belongDate;
            NegativeBelongDate = negativeBelongDate;
            InitialPrice = initialPrice;
            Amount = amount;
            RefundAmount = refundAmount;
            ConsumedAmount = consumedAmount;
            ValidDate = validDate;
        }
    }
}
