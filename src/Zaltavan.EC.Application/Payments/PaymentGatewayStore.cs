/*
 * Lists the payment gateways that configuration switches on. For each
 * SubscriptionPaymentGatewayType value it reads the section PaymentGateways:<name> and keeps the
 * gateway when IsActive is true. SupportsRecurringPayments is read from the same section. A
 * missing section or key reads as false, so an unconfigured gateway is left out. The work is
 * synchronous and comes back as a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Zaltavan.EC.Payments
{
    public interface IPaymentGatewayStore
    {
        Task<List<PaymentGatewayModel>> GetActiveGatewaysAsync();
    }

    /// <summary>
    /// The gateways configured as active: configuration "PaymentGateways:&lt;gateway&gt;" with IsActive and SupportsRecurringPayments.
    /// </summary>
    public class PaymentGatewayStore : IPaymentGatewayStore, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public PaymentGatewayStore(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<List<PaymentGatewayModel>> GetActiveGatewaysAsync()
        {
            // Gateways come out in enum value order, so FaceToFacePay comes before WeChatPay. A
            // value such as "yes" that cannot be converted to bool makes GetValue throw.
            return Task.FromResult(Enum.GetValues<SubscriptionPaymentGatewayType>()
                .Select(type => (Type: type, Section: _configuration.GetSection($"PaymentGateways:{type}")))
                .Where(x => x.Section.GetValue<bool>("IsActive"))
                .Select(x => new PaymentGatewayModel { GatewayType = x.Type, SupportsRecurringPayments = x.Section.GetValue<bool>("SupportsRecurringPayments") })
                .ToList());
        }
    }
}
