using System;
using System.Threading.Tasks;

namespace Zaltavan.EC.Payments
{
    public interface ISubscriptionPaymentManager
    {
        Task<SubscriptionCurrentCumulativePaymentAmountResult> GetSubscriptionCurrentCumulativePaymentAmountAsync(Guid? tenantId, Guid subscriptionId, DateTime? beginDate, DateTime? endDate);
    }
}
