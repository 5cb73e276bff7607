using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionManager : DomainService, ISubscriptionManager
    {
        protected ISubscriptionRepository _subscriptionRepository;
        protected ISubscriptionChangeRepository _subscriptionChangeRepository;

        public SubscriptionManager(ISubscriptionRepository subscriptionRepository, ISubscriptionChangeRepository subscriptionChangeRepository)
        {
            _subscriptionRepository = subscriptionRepository;
            _subscriptionChangeRepository = subscriptionChangeRepository;
        }

        /// <summary>True when the user already has a (not deleted) subscription to the resource in the tenant.</summary>
        public virtual async Task<bool> IsExistingSubscriptionAsync(Guid? tenantId, Guid resourceId, Guid appUserId)
        {
            using (CurrentTenant.Change(tenantId))
            {
                return await _subscriptionRepository.AnyAsync(x => x.ResourceId == resourceId && x.AppUserId == appUserId);
            }
        }

        /// <summary>Records a state change of a subscription, changed now by the given user.</summary>
        public virtual async Task<SubscriptionChange> CreateSubscriptionChangeAsync(Guid? tenantId, Guid subscriptionId, SubscriptionStatus state,
            SubscriptionChangeReason changeReason, Guid? creatorId, string? remark = null)
        {
            var subscriptionChange = new SubscriptionChange(GuidGenerator.Create())
            {
                TenantId = tenantId,
                SubscriptionId = subscriptionId,
                State = state,
                ChangeReason = changeReason,
                ChangedTime = Clock.Now,
                Remark = remark,
                CreatorId = creatorId
            };

            return await _subscriptionChangeRepository.InsertAsync(subscriptionChange);
        }
    }
}
