using System;
using System.Threading.Tasks;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionManager
    {
        Task<bool> IsExistingSubscriptionAsync(Guid? tenantId, Guid resourceId, Guid appUserId);

        Task<SubscriptionChange> CreateSubscriptionChangeAsync(Guid? tenantId, Guid subscriptionId, SubscriptionStatus state,
            SubscriptionChangeReason changeReason, Guid? creatorId, string? remark = null);
    }
}
