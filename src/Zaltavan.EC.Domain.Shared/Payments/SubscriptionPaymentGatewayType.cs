namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Gateway of a subscription payment. The member name is the payment method name of the payment service.
    /// </summary>
    public enum SubscriptionPaymentGatewayType
    {
        FaceToFacePay = 0,
        WeChatPay = 1,
        Prepayment = 2,
        Free = 3
    }
}
