using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionManager
    {
        Task<bool> IsExistingSubscriptionAsync(Guid? tenantId, Guid resourceId, Guid appUserId);

        Task<EndSubscriptionResult> EndSubscriptionAsync(Subscription subscription, Resource resource, DateTime utcNow);

        Task<List<ResourceType>> GetUserNotSubscribedResourceTypesAsync(Guid? tenantId, Guid appUserId);

        Task<SubscriptionChange> CreateSubscriptionChangeAsync(Guid? tenantId, Guid subscriptionId, SubscriptionStatus state,
            SubscriptionChangeReason changeReason, Guid? creatorId, string? remark = null);
    }
}
