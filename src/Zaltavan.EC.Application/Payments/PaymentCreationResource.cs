/*
 * Carries the payment creation input and its subscription payments as the resource that payment
 * authorization handlers check.
 */
using System.Collections.Generic;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Payments;

public class PaymentCreationResource
{
    public CreatePaymentDto Input { get; set; }
    public List<SubscriptionPaymentDto> SubscriptionPayments { get; set; }
}
