namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// State of a subscription payment: NotPaid, then Succeeded (paid) and Completed (applied to the
    /// subscription), or Failed / Cancelled.
    /// </summary>
    public enum SubscriptionPaymentStatus
    {
        NotPaid = 1,
        Succeeded = 2,
        Failed = 3,
        Cancelled = 4,
        Completed = 5
    }
}
