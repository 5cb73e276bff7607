using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Payments
{
    /// <summary>Temporary: only the resource's daily price (issue C writes the real manager).</summary>
    public class SubscriptionPaymentManager : DomainService, ISubscriptionPaymentManager
    {
        protected ISubscriptionRepository _subscriptionRepository;
        protected IResourceRepository _resourceRepository;

        public SubscriptionPaymentManager(ISubscriptionRepository subscriptionRepository, IResourceRepository resourceRepository)
        {
            _subscriptionRepository = subscriptionRepository;
            _resourceRepository = resourceRepository;
        }

        public virtual async Task<SubscriptionCurrentCumulativePaymentAmountResult> GetSubscriptionCurrentCumulativePaymentAmountAsync(Guid? tenantId, Guid subscriptionId, DateTime? beginDate, DateTime? endDate)
        {
            var subscription = await _subscriptionRepository.GetAsync(subscriptionId);
            var resource = await _resourceRepository.GetAsync(subscription.ResourceId);
            return new SubscriptionCurrentCumulativePaymentAmountResult { BeginDate = beginDate, EndDate = endDate, ResourceDailyPrice = resource.DailyPrice };
        }
    }
}
