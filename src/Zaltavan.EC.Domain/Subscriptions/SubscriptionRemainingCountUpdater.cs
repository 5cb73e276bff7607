using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Keeps a session subscription's remaining count with its consumption: a consumed item takes its count from it, an undone
    /// consumption gives it back. The events carry the count from before the consumption, so the stored count moves once they
    /// are handed out.
    /// </summary>
    public class SubscriptionRemainingCountUpdater :
        IDistributedEventHandler<SubscriptionItemConsumedEto>,
        IDistributedEventHandler<SubscriptionItemUndoConsumeEto>, ITransientDependency
    {
        private readonly ISubscriptionRepository _subscriptionRepository;
        private readonly ICurrentTenant _currentTenant;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public SubscriptionRemainingCountUpdater(ISubscriptionRepository subscriptionRepository, ICurrentTenant currentTenant, IUnitOfWorkManager unitOfWorkManager)
        {
            _subscriptionRepository = subscriptionRepository;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public Task HandleEventAsync(SubscriptionItemConsumedEto eventData) =>
            MoveRemainingCountAsync(eventData.TenantId, eventData.SubscriptionId, eventData.SubscriptionType, -eventData.ConsumedCount);

        public Task HandleEventAsync(SubscriptionItemUndoConsumeEto eventData) =>
            MoveRemainingCountAsync(eventData.TenantId, eventData.SubscriptionId, eventData.SubscriptionType, eventData.ConsumedCount);

        protected virtual async Task MoveRemainingCountAsync(Guid? tenantId, Guid subscriptionId, SubscriptionType subscriptionType, int count)
        {
            if (subscriptionType != SubscriptionType.CountCard)
            {
                return;
            }

            using var uow = _unitOfWorkManager.Begin(requiresNew: true, isTransactional: false);
            using (_currentTenant.Change(tenantId))
            {
                var subscription = await _subscriptionRepository.GetAsync(subscriptionId);
                subscription.RemainingCount += count;
                await _subscriptionRepository.UpdateAsync(subscription);
            }
            await uow.CompleteAsync();
        }
    }
}
