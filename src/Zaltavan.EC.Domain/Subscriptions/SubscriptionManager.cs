using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;
using Zaltavan.EC.Resources;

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

        /// <summary>
        /// Ends an active subscription whose end lies before utcNow. With an expiring resource (another, existing one) it
        /// moves on to that resource, open-ended from utcNow; otherwise it expires and becomes inactive. The change is recorded.
        /// </summary>
        public virtual async Task<EndSubscriptionResult> EndSubscriptionAsync(Subscription subscription, Resource resource, DateTime utcNow)
        {
            if (!subscription.IsActive || !subscription.IsSubscriptionEnded(utcNow))
            {
                return EndSubscriptionResult.NotEnded;
            }

            var expiringResource = resource.ExpiringResourceId.HasValue && resource.ExpiringResourceId != resource.Id
                ? await LazyServiceProvider.LazyGetRequiredService<IResourceRepository>().FindAsync(resource.ExpiringResourceId.Value)
                : null;
            if (expiringResource == null)
            {
                subscription.State = SubscriptionStatus.Expired;
                subscription.IsActive = false;
                await _subscriptionRepository.UpdateAsync(subscription);
                await CreateSubscriptionChangeAsync(subscription.TenantId, subscription.Id, SubscriptionStatus.Expired, SubscriptionChangeReason.Expire, null);
                return EndSubscriptionResult.Success;
            }

            var user = await LazyServiceProvider.LazyGetRequiredService<IRepository<IdentityUser, Guid>>().FindAsync(subscription.AppUserId);
            subscription.ResourceId = expiringResource.Id;
            subscription.ResourceTypeId = expiringResource.ResourceTypeId;
            subscription.SubscriptionType = expiringResource.SubscriptionType;
            subscription.Amount = expiringResource.Price ?? expiringResource.PeriodicPrice;
            subscription.Name = $"{user?.Surname + user?.Name}({user?.UserName})-{expiringResource.Name}";
            subscription.DisplayName = $"{user?.Surname + user?.Name}({user?.UserName})-{expiringResource.DisplayName}";
            subscription.SubscriptionBeginDateUtc = utcNow;
            subscription.SubscriptionEndDateUtc = null;
            await _subscriptionRepository.UpdateAsync(subscription);
            await CreateSubscriptionChangeAsync(subscription.TenantId, subscription.Id, SubscriptionStatus.Subscribed,
                SubscriptionChangeReason.AssignToAnotherResource, null, $"{resource.DisplayName} -> {expiringResource.DisplayName}");
            return EndSubscriptionResult.AssignedToAnotherResource;
        }

        /// <summary>The resource types that must be subscribed and of which the user has no active subscription, in display order.</summary>
        public virtual async Task<List<ResourceType>> GetUserNotSubscribedResourceTypesAsync(Guid? tenantId, Guid appUserId)
        {
            using (CurrentTenant.Change(tenantId))
            {
                var subscribedResourceTypeIds =
                    from s in await _subscriptionRepository.GetQueryableAsync()
                    join r in await LazyServiceProvider.LazyGetRequiredService<IResourceRepository>().GetQueryableAsync() on s.ResourceId equals r.Id
                    where s.AppUserId == appUserId && s.IsActive
                    select r.ResourceTypeId;
                return await AsyncExecuter.ToListAsync((await LazyServiceProvider.LazyGetRequiredService<IResourceTypeRepository>().GetQueryableAsync())
                    .Where(t => t.IsMustBeSubscribed && !subscribedResourceTypeIds.Contains(t.Id))
                    .OrderBy(t => t.DisplayOrder));
            }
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
