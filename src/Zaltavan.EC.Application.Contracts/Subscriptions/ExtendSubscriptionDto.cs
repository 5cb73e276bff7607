namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// What extending a subscription up to the student's checkout date takes: the days to add
    /// (negative: days to refund), the amount (negative: refund) and an explanatory note.
    /// </summary>
    public class ExtendSubscriptionDto
    {
        public int ExtendDays { get; set; }

        public decimal Amount { get; set; }

        public string? Note { get; set; }
    }
}
