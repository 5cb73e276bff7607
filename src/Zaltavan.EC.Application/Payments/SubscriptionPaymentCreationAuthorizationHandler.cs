/*
 * Decides whether a set of subscription payment orders may be paid together in one new payment. It
 * fails on an empty or null list. It also fails when any order is linked to a payment, has a paid
 * time, or is in a state other than NotPaid or Failed, and when the orders mix users or
 * currencies. It then fails if any order is already an item of a payment in progress. Only when
 * every check passes is the requirement marked as succeeded.
 */
using System.Linq;
using System.Threading.Tasks;
using EasyAbp.PaymentService.Payments;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.DependencyInjection;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Allows paying orders that are all still to pay (not paid, or failed), not in another payment in progress,
    /// and of one user and one currency.
    /// </summary>
    public class SubscriptionPaymentCreationAuthorizationHandler : PaymentCreationAuthorizationHandler, ITransientDependency
    {
        private readonly IPaymentRepository _paymentRepository;

        public SubscriptionPaymentCreationAuthorizationHandler(IPaymentRepository paymentRepository)
        {
            _paymentRepository = paymentRepository;
        }

        protected override async Task HandlePaymentCreationAsync(AuthorizationHandlerContext context,
            PaymentOperationAuthorizationRequirement requirement, PaymentCreationResource resource)
        {
            var orders = resource.SubscriptionPayments;
            if (orders == null || orders.Count == 0 ||
                orders.Any(x => x.PaymentId.HasValue || x.PaidTime.HasValue || x.PaymentState is not (SubscriptionPaymentStatus.NotPaid or SubscriptionPaymentStatus.Failed)) ||
                orders.Select(x => x.AppUserId).Distinct().Count() > 1 || orders.Select(x => x.Currency).Distinct().Count() > 1)
            {
                context.Fail();
                return;
            }

            foreach (var order in orders)
            {
                // This runs one query per order. It matches items by PaymentItemType and the order
                // Id as text, which is the same key that PaymentsAppService writes.
                if (await _paymentRepository.FindPaymentInProgressByPaymentItem(PaymentsAppService.PaymentItemType, order.Id.ToString()) != null)
                {
                    context.Fail();
                    return;
                }
            }
            context.Succeed(requirement);
        }
    }
}
