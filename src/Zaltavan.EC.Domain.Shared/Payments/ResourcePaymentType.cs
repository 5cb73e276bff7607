namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// What a subscription payment does to its subscription. The name builds the localization key "{Name}_Resource_Description".
    /// </summary>
    public enum ResourcePaymentType
    {
        New = 0,
        BuyNow = 1,
        Upgrade = 2,
        Extend = 3
    }
}
