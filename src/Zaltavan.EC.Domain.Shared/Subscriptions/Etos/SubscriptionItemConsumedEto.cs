/*
 * Event data for one consumed subscription item: who consumed it, when and where, at what price,
 * how many units were used, and how many remain.
 */
using System;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Published when a subscription item is consumed; the SMS sender notifies the subscriber and contacts.
    /// </summary>
    [Serializable]
    public class SubscriptionItemConsumedEto
    {
        /// <summary>
        /// In ABP, a null TenantId means the item belongs to the host, not to a tenant.
        /// </summary>
        public Guid? TenantId { get; set; }

        public Guid SubscriptionId { get; set; }

        public Guid SubscriptionItemId { get; set; }

        public Guid ConsumerId { get; set; }

        public string? ResourceName { get; set; }

        public SubscriptionType SubscriptionType { get; set; }

        public SubscriptionItemStatus State { get; set; }

        public SubscriptionConsumingMode ConsumingMode { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public DateTime? ConsumedDateTime { get; set; }

        public string? Location { get; set; }

        public string? Description { get; set; }

        public decimal? OriginalPrice { get; set; }

        public decimal? Price { get; set; }

        public int ConsumedCount { get; set; }

        public int? RemainingCount { get; set; }

        /// <summary>
        /// Starts as an empty string, not null, so handlers can put it into messages without a null
        /// check.
        /// </summary>
        public string MeasureUnit { get; set; } = string.Empty;

        public bool IsSendSms { get; set; }
    }
}
