namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// How a subscription is paid: payment by payment, or recurring.
    /// </summary>
    public enum SubscriptionPaymentType
    {
        Manual = 0,
        Recurring = 1
    }
}
