/*
 * Declares the payment queries that subscription code calls. They cover a subscription's total and
 * cumulative payment amounts, the amounts and days within an optional date window, new serial
 * numbers per tenant, and a check on the interval between a user's payment orders.
 */
using System;
using System.Threading.Tasks;

namespace Zaltavan.EC.Payments
{
    public interface ISubscriptionPaymentManager
    {
        Task<decimal> GetSubscriptionTotalPaymentAmountAsync(Guid? tenantId, Guid subscriptionId);

        Task<decimal> GetSubscriptionCumulativePaymentAmountAsync(Guid? tenantId, Guid subscriptionId);

        Task<SubscriptionCurrentCumulativePaymentAmountResult> GetSubscriptionCurrentCumulativePaymentAmountAsync(Guid? tenantId, Guid subscriptionId, DateTime? beginDate, DateTime? endDate);

        Task<string> GetNewSerialNumberAsync(Guid? tenantId);

        Task<bool> IsMinimumPaymentPlacementIntervalValidAsync(Guid? tenantId, Guid appUserId);
    }
}
