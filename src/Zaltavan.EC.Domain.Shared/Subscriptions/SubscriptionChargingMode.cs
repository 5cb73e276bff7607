namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// How the period of a subscription payment is computed. Read as an int from the setting
    /// "EC.Subscription.SubscriptionChargingMode" (0 = Custom); a forcing PaymentPeriodType overrides it.
    /// </summary>
    public enum SubscriptionChargingMode
    {
        Custom = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Yearly = 4,
        Periodic = 5
    }
}
