/*
 * GetSummaryAsync returns this for a GetSubscriptionItemsInput filter. Counts are int and amounts
 * are decimal, and every member is non-nullable, so a member never filled reads 0.
 */
namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Counts and amounts by state over the filtered subscription items.
    /// </summary>
    public class SubscriptionItemSummaryDto
    {
        public decimal Amount { get; set; }

        public int TotalItems { get; set; }

        /// <summary>
        /// TotalValidItems and CumulativeValidItems are counts with no matching amount member.
        /// </summary>
        public int TotalValidItems { get; set; }

        public int CumulativeValidItems { get; set; }

        public int RefundableItems { get; set; }

        public decimal RefundableAmount { get; set; }

        public int ConsumedItems { get; set; }

        /// <summary>
        /// Consumed and pending items each get a total count, a split into counts with and without
        /// an amount, and one amount.
        /// </summary>
        public int ConsumedWithAmountItems { get; set; }

        public int ConsumedWithZeroAmountItems { get; set; }

        public decimal ConsumedAmount { get; set; }

        public int PendingItems { get; set; }

        public int PendingWithAmountItems { get; set; }

        public int PendingWithZeroAmountItems { get; set; }

        public decimal PendingAmount { get; set; }

        /// <summary>
        /// Refunded, voided and canceled items have one count and one amount each, with no split.
        /// </summary>
        public int RefundedItems { get; set; }

        public decimal RefundedAmount { get; set; }

        public int VoidedItems { get; set; }

        public decimal VoidedAmount { get; set; }

        public int CanceledItems { get; set; }

        public decimal CanceledAmount { get; set; }
    }
}
