/*
 * Creates one payment-service Payment that covers one or more subscription payment orders.
 * CreateAsync loads each distinct order and asks the authorization service whether the orders may
 * be paid together; the payment creation handlers make that decision. On success it inserts a
 * Payment with one item per order. Each item's key is the order Id under PaymentItemType. The user
 * and currency always come from the first order, and so does the payment method unless the input
 * names one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EasyAbp.PaymentService.Payments;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Data;
using Zaltavan.EC.Permissions;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Pays payment orders (EShop's payment creation): once the payment creation handlers allow it, the payment service
    /// gets an in-progress payment with a "SubscriptionPaymentOrder" item per order, which ConfirmPaymentAsync completes.
    /// </summary>
    [RemoteService(IsEnabled = false)]
    [Authorize(ECPermissions.SubscriptionPayments.Default)]
    public class PaymentsAppService : ECAppService, IPaymentsAppService
    {
        /// <summary>
        /// This item type is also what SubscriptionPaymentCreationAuthorizationHandler searches
        /// for, to find orders that are already in a payment in progress.
        /// </summary>
        public const string PaymentItemType = "SubscriptionPaymentOrder";

        protected ISubscriptionPaymentRepository _subscriptionPaymentRepository;
        protected IPaymentRepository _paymentRepository;

        public PaymentsAppService(ISubscriptionPaymentRepository subscriptionPaymentRepository, IPaymentRepository paymentRepository)
        {
            _subscriptionPaymentRepository = subscriptionPaymentRepository;
            _paymentRepository = paymentRepository;
        }

        public virtual async Task CreateAsync(CreatePaymentDto input)
        {
            var orders = new List<SubscriptionPaymentDto>();
            // Duplicate ids are dropped, so no order is charged twice. An unknown id makes
            // GetAsync throw before any check runs.
            foreach (var id in input.SubscriptionPaymentIds.Distinct())
            {
                orders.Add(ObjectMapper.Map<SubscriptionPayment, SubscriptionPaymentDto>(await _subscriptionPaymentRepository.GetAsync(id)));
            }

            var result = await AuthorizationService.AuthorizeAsync(AuthorizationService.CurrentPrincipal,
                new PaymentCreationResource { Input = input, SubscriptionPayments = orders },
                new PaymentOperationAuthorizationRequirement(PaymentOperation.Create));
            if (!result.Succeeded)
            {
                // The error message lists the numbers of all the requested orders, not only the
                // ones that failed a check.
                throw new AbpAuthorizationException("The payment orders cannot be paid: " + string.Join(", ", orders.Select(x => x.Number)));
            }

            // When the input gives no method, the first order's gateway name is used, for example
            // "WeChatPay". That name is also what the face-to-face test below compares against.
            var paymentMethod = input.PaymentMethod ?? orders[0].GatewayType.ToString();
            var items = orders.Select(order =>
            {
                // The amount is taken as an absolute value, so an order with ActualAmount -50
                // gives an item of 50.
                var item = new PaymentItem(GuidGenerator.Create(), PaymentItemType, order.Id.ToString(), Math.Abs(order.ActualAmount));
                // PaymentMethodId is stored on an item only when the method is FaceToFacePay and
                // an id was supplied.
                if (paymentMethod == nameof(SubscriptionPaymentGatewayType.FaceToFacePay) && input.PaymentMethodId.HasValue)
                {
                    item.SetProperty("PaymentMethodId", input.PaymentMethodId.Value);
                }
                return item;
            }).ToList();
            // The second argument, true, saves the insert right away, so the payment is already in
            // the database when CreateAsync returns.
            await _paymentRepository.InsertAsync(new Payment(GuidGenerator.Create(), CurrentTenant.Id, orders[0].AppUserId, paymentMethod, orders[0].Currency, items), true);
        }
    }
}
