using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Published when a consumed subscription item is set back to pending; the SMS sender notifies the subscriber and contacts.
    /// </summary>
    [Serializable]
    public class SubscriptionItemUndoConsumeEto
    {
        public Guid? TenantId { get; set; }

        public Guid SubscriptionId { get; set; }

        public Guid SubscriptionItemId { get; set; }

        public Guid ConsumerId { get; set; }

        public string? ResourceName { get; set; }

        public SubscriptionType SubscriptionType { get; set; }

        public SubscriptionItemStatus State { get; set; }

        public SubscriptionItemChangeReason ChangeReason { get; set; }

        public DateTime ChangedTime { get; set; }

        public DateTime? PlannedTime { get; set; }

        public DateTime? ReplannedTime { get; set; }

        /// <summary>When the item had been consumed (before the undo).</summary>
        public DateTime ConsumedDateTime { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public string? Location { get; set; }

        public string? Description { get; set; }

        public string? Remark { get; set; }

        public decimal? OriginalPrice { get; set; }

        public decimal? Price { get; set; }

        public int ConsumedCount { get; set; }

        public int UndoConsumeCount { get; set; }

        public int? RemainingCount { get; set; }

        public string MeasureUnit { get; set; } = string.Empty;

        public bool IsSendSms { get; set; }
    }
}
