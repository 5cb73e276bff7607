/*
 * An active gateway's type and whether it handles recurring payments.
 */
namespace Zaltavan.EC.Payments
{
    public class PaymentGatewayModel
    {
        public SubscriptionPaymentGatewayType GatewayType { get; set; }

        public bool SupportsRecurringPayments { get; set; }
    }
}
