/*
 * Marks pending subscription items as consumed for one tenant, in two passes inside a new unit of
 * work. The first pass takes pending items whose start and end times exactly equal the times in
 * the args, and stamps them with the current UTC time. The second pass takes any item still
 * pending whose end time is before the start of today, and stamps it with its own end time. Both
 * passes set the consumed amount to the full amount, clear Refundable, and save their list with
 * one UpdateManyAsync call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Zaltavan.EC.Localization;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Zaltavan.EC.Subscriptions.BackgroundJobs
{
    public class SubscriptionItemStatusUpdateJob : AsyncBackgroundJob<SubscriptionItemStatusUpdateJobArgs>, ITransientDependency
    {
        private readonly ISubscriptionItemRepository _subscriptionItemRepository;
        private readonly IStringLocalizer<ECResource> _localizer;

        private readonly ICurrentTenant _currentTenant;
        private readonly IAsyncQueryableExecuter _asyncExecuter;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IClock _clock;
        private readonly ISettingProvider _settingProvider;
        private readonly ILogger _logger;

        public SubscriptionItemStatusUpdateJob(
            ISubscriptionItemRepository subscriptionItemRepository,
            IStringLocalizer<ECResource> localizer,
            ICurrentTenant currentTenant,
            IAsyncQueryableExecuter asyncExecuter,
            IUnitOfWorkManager unitOfWorkManager,
            IDistributedEventBus distributedEventBus,
            IClock clock,
            ISettingProvider settingProvider,
            ILogger<SubscriptionItemStatusUpdateJob> logger)
        {
            _subscriptionItemRepository = subscriptionItemRepository;
            _localizer = localizer;
            _currentTenant = currentTenant;
            _asyncExecuter = asyncExecuter;
            _unitOfWorkManager = unitOfWorkManager;
            _distributedEventBus = distributedEventBus;
            _clock = clock;
            _settingProvider = settingProvider;
            _logger = logger;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(SubscriptionItemStatusUpdateJobArgs args)
        {
            using var uow = _unitOfWorkManager.Begin(requiresNew: true);
            using (_currentTenant.Change(args.TenantId))
            {
                var beginTime = args.BeginTime;
                var endTime = args.EndTime;
                // The times are compared for equality. With args of 09:00–10:00, only items with
                // exactly those start and end times match, and an item running 09:00–10:30 is not
                // picked up here.
                var queryable = (await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.State == SubscriptionItemStatus.Pending && x.StartTime == beginTime && x.EndTime == endTime);
                var consumableList = await _asyncExecuter.ToListAsync(queryable);

                foreach (var item in consumableList)
                {
                    item.State = SubscriptionItemStatus.Consumed;
                    // The clock is read once per item, so the items in one run can get slightly
                    // different timestamps.
                    item.ConsumedDateTime = _clock.Now.ToUniversalTime();
                    item.ConsumedAmount = item.Amount;
                    item.Refundable = false;
                    _logger.LogInformation($"Tenant {args.TenantId}, {item.Name} (subscription id: {item.Id}) state updated from pending to consumed on {_clock.Now}");
                }
                // This is called even when no items matched.
                await _subscriptionItemRepository.UpdateManyAsync(consumableList);

                // Consume remaining subscription items
                var nowTimeUtc = DateTime.Now.Date.ToUniversalTime();
                // The cutoff is today's local midnight from the system clock, converted to UTC. On
                // a server at UTC+3 whose local date is the 5th, the cutoff is the 4th at 21:00
                // UTC, so pending items ending before that instant are consumed.
                var remainingQueryable = (await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.State == SubscriptionItemStatus.Pending && x.EndTime < nowTimeUtc);
                var remainingItems = await _asyncExecuter.ToListAsync(remainingQueryable);

                if (remainingItems.Count > 0)
                {
                    foreach (var item in remainingItems)
                    {
                        item.State = SubscriptionItemStatus.Consumed;
                        // The item's own end time is used as the consumption time, unlike the
                        // first pass, which records when the job ran.
                        item.ConsumedDateTime = item.EndTime;
                        item.ConsumedAmount = item.Amount;
                        item.Refundable = false;
                        _logger.LogInformation($"Tenant {args.TenantId}, {item.Name} (subscription id: {item.Id}) state updated from pending to consumed on {_clock.Now} for remaining subscription items");
                    }
                    await _subscriptionItemRepository.UpdateManyAsync(remainingItems);
                }
            }
            await uow.CompleteAsync();
        }
    }
}
