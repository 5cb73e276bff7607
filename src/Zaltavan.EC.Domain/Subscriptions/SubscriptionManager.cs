using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Identity;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.Subscriptions
{
    public class SubscriptionManager : DomainService, ISubscriptionManager
    {
        protected ISubscriptionRepository _subscriptionRepository;
        protected ISubscriptionChangeRepository _subscriptionChangeRepository;
        protected IResourceRepository _resourceRepository;
        protected IResourceTypeRepository _resourceTypeRepository;
        protected IRepository<IdentityUser, Guid> _appUserRepository;

        public SubscriptionManager(ISubscriptionRepository subscriptionRepository, ISubscriptionChangeRepository subscriptionChangeRepository,
            IResourceRepository resourceRepository, IResourceTypeRepository resourceTypeRepository, IRepository<IdentityUser, Guid> appUserRepository)
        {
            _subscriptionRepository = subscriptionRepository;
            _subscriptionChangeRepository = subscriptionChangeRepository;
            _resourceRepository = resourceRepository;
            _resourceTypeRepository = resourceTypeRepository;
            _appUserRepository = appUserRepository;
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
                ? await _resourceRepository.FindAsync(resource.ExpiringResourceId.Value)
                : null;
            if (expiringResource == null)
            {
                subscription.State = SubscriptionStatus.Expired;
                subscription.IsActive = false;
                await _subscriptionRepository.UpdateAsync(subscription);
                await CreateSubscriptionChangeAsync(subscription.TenantId, subscription.Id, SubscriptionStatus.Expired, SubscriptionChangeReason.Expire, null);
                return EndSubscriptionResult.Success;
            }

            var user = await _appUserRepository.FindAsync(subscription.AppUserId);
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
                    join r in await _resourceRepository.GetQueryableAsync() on s.ResourceId equals r.Id
                    where s.AppUserId == appUserId && s.IsActive
                    select r.ResourceTypeId;
                return await AsyncExecuter.ToListAsync((await _resourceTypeRepository.GetQueryableAsync())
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

        /// <summary>
        /// Applies a paid payment to its subscription: the active and trial flags and (when given) the resource and its type;
        /// New and BuyNow take the payment's period, Extend and Upgrade move the end to the payment's end (without one, dayCount
        /// days on from the end, or from now once ended); a count card adds the sessions bought. An expired subscription that
        /// runs again is subscribed again; a new resource and a renewal are recorded as changes by the operator.
        /// </summary>
        public virtual async Task UpdateSubscriptionAsync(Guid? tenantId, Guid subscriptionId, bool isActive, bool? isInTrialPeriod, PaymentPeriodType paymentPeriodType,
            Guid resourceId, ResourcePaymentType resourcePaymentType, DateTime? resourceBeginDateUtc, DateTime? resourceEndDateUtc,
            Guid? operatorUserId, double dayCount, int subscriptionCount)
        {
            using (CurrentTenant.Change(tenantId))
            {
                var subscription = await _subscriptionRepository.GetAsync(subscriptionId);
                var utcNow = Clock.Now.ToUniversalTime();
                subscription.IsActive = isActive;
                subscription.IsInTrialPeriod = isInTrialPeriod ?? subscription.IsInTrialPeriod;
                var isResourceChanged = resourceId != Guid.Empty && resourceId != subscription.ResourceId;
                if (isResourceChanged)
                {
                    subscription.ResourceId = resourceId;
                    subscription.ResourceTypeId = (await _resourceRepository.GetAsync(resourceId)).ResourceTypeId;
                }

                if (resourcePaymentType is ResourcePaymentType.New or ResourcePaymentType.BuyNow)
                {
                    subscription.SubscriptionBeginDateUtc = resourceBeginDateUtc ?? subscription.SubscriptionBeginDateUtc;
                    subscription.SubscriptionEndDateUtc = resourceEndDateUtc ?? subscription.SubscriptionEndDateUtc;
                }
                else if (resourceEndDateUtc.HasValue)
                {
                    subscription.SubscriptionEndDateUtc = resourceEndDateUtc;
                }
                else if (dayCount != 0 && subscription.SubscriptionType == SubscriptionType.Subscription)
                {
                    var from = subscription.SubscriptionEndDateUtc == null || subscription.IsSubscriptionEnded(utcNow) ? utcNow : subscription.SubscriptionEndDateUtc.Value;
                    subscription.SubscriptionEndDateUtc = from.AddDays(dayCount);
                }

                if (subscription.SubscriptionType == SubscriptionType.CountCard && subscriptionCount != 0)
                {
                    subscription.Count = (subscription.Count ?? 0) + subscriptionCount;
                    subscription.RemainingCount = (subscription.RemainingCount ?? 0) + subscriptionCount;
                }

                var isRenewed = subscription.State == SubscriptionStatus.Expired && isActive &&
                                (subscription.SubscriptionType == SubscriptionType.CountCard ? subscription.RemainingCount > 0 : !subscription.IsSubscriptionEnded(utcNow));
                if (isRenewed)
                {
                    subscription.State = SubscriptionStatus.Subscribed;
                }
                await _subscriptionRepository.UpdateAsync(subscription, true);

                if (isResourceChanged)
                {
                    await CreateSubscriptionChangeAsync(tenantId, subscriptionId, subscription.State, SubscriptionChangeReason.AssignToAnotherResource, operatorUserId);
                }
                if (isRenewed)
                {
                    await CreateSubscriptionChangeAsync(tenantId, subscriptionId, SubscriptionStatus.Subscribed, SubscriptionChangeReason.Subscribe, operatorUserId);
                }
            }
        }

        /// <summary>
        /// What moving the remaining days from the current resource to the target costs: whole years at the annual prices,
        /// whole months (30 days) at the monthly prices, the other days at the daily prices (each price, when missing,
        /// derived from the others); negative when the target is cheaper.
        /// </summary>
        public virtual Task<decimal> GetUpgradePriceAsync(Resource currentResource, Resource targetResource, int remainingDayCount)
        {
            static decimal Daily(Resource r) => r.DailyPrice ?? r.MonthlyPrice / 30 ?? r.AnnualPrice / 365 ?? 0;
            static decimal Monthly(Resource r) => r.MonthlyPrice ?? Daily(r) * 30;
            static decimal Annual(Resource r) => r.AnnualPrice ?? Monthly(r) * 12;

            var years = remainingDayCount / 365;
            var months = remainingDayCount % 365 / 30;
            var days = remainingDayCount % 365 % 30;
            var price = years * (Annual(targetResource) - Annual(currentResource)) +
                        months * (Monthly(targetResource) - Monthly(currentResource)) +
                        days * (Daily(targetResource) - Daily(currentResource));
            return Task.FromResult(Math.Round(price, 2, MidpointRounding.AwayFromZero));
        }
    }
}
