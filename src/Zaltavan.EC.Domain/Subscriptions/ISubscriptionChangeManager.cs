/*
 * Declares the lookup of a subscription's latest change.
 */
using System;
using System.Threading.Tasks;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionChangeManager
    {
        Task<SubscriptionChange?> GetLatestSubscriptionChangeAsync(Guid? tenantId, Guid subscriptionId);
    }
}
