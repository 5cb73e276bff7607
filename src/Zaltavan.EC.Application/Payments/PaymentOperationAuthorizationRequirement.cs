/*
 * Authorization requirement holding one PaymentOperation, fixed at construction, which handlers
 * compare against, as the creation handler does for Create.
 */
using Microsoft.AspNetCore.Authorization;

namespace Zaltavan.EC.Payments;

public class PaymentOperationAuthorizationRequirement : IAuthorizationRequirement
{
    public PaymentOperation PaymentOperation { get; }

    public PaymentOperationAuthorizationRequirement(PaymentOperation paymentOperation)
    {
        PaymentOperation = paymentOperation;
    }
}
