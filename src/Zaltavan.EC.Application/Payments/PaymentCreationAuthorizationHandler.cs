/*
 * Base authorization handler for payment creation: it narrows payment-operation requirements to
 * Create and passes those, with the PaymentCreationResource, to a subclass's
 * HandlePaymentCreationAsync.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

namespace Zaltavan.EC.Payments;

public abstract class PaymentCreationAuthorizationHandler : AuthorizationHandler<PaymentOperationAuthorizationRequirement, PaymentCreationResource>
{
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PaymentOperationAuthorizationRequirement requirement, PaymentCreationResource resource)
    {
        // Any other operation returns without calling Succeed or Fail, so this handler casts no
        // vote and other handlers decide.
        if (requirement.PaymentOperation != PaymentOperation.Create)
        {
            return;
        }

        await HandlePaymentCreationAsync(context, requirement, resource);
    }

    protected abstract Task HandlePaymentCreationAsync(AuthorizationHandlerContext context,
        PaymentOperationAuthorizationRequirement requirement, PaymentCreationResource resource);

}
