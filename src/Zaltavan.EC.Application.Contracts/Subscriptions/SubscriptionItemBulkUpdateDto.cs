namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// One edit applied to many items. State, ConsumingMode, IsAllDayEvent and Refundable are always applied;
    /// the other members only when given.
    /// </summary>
    public class SubscriptionItemBulkUpdateDto
    {
        public SubscriptionItemStatus State { get; set; }

        public SubscriptionConsumingMode ConsumingMode { get; set; }

        public long? RemindTimeSpan { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string? Location { get; set; }

        public string? Group { get; set; }

        public decimal? OriginalPrice { get; set; }

        public decimal? Price { get; set; }

        public decimal? InitialPrice { get; set; }

        public decimal? Amount { get; set; }

        public bool Refundable { get; set; }

        public decimal? RefundAmount { get; set; }

        public decimal? ConsumedAmount { get; set; }
    }
}
