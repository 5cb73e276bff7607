/*
 * Background job that checks one tenant's subscriptions for underpayment. It selects active
 * subscriptions with a set amount whose resource has the payment total check enabled, then
 * compares each amount with the total paid so far. For each underpaid subscription it looks up the
 * student and user, publishes a SubscriptionPaymentTotalInsufficientEto on the distributed event
 * bus and logs the result. The work runs in a new unit of work inside a tenant scope taken from
 * the arguments. A failure on one subscription is logged and the remaining subscriptions are still
 * checked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Zaltavan.EC.Localization;
using Zaltavan.School.Students;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Payments;

namespace Zaltavan.EC.Subscriptions.BackgroundJobs
{
    /// <summary>
    /// Marked Serializable because ABP stores background job arguments and deserializes them when
    /// the job runs.
    /// </summary>
    [Serializable]
    public class SubscriptionPaymentTotalCheckJobArgs
    {
        public Guid? TenantId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
    }
    public class SubscriptionPaymentTotalCheckJob : AsyncBackgroundJob<SubscriptionPaymentTotalCheckJobArgs>, ITransientDependency
    {
        private readonly ISubscriptionRepository _subscriptionRepository;
        private readonly IStringLocalizer<ECResource> _localizer;
        private readonly ICurrentTenant _currentTenant;
        private readonly IAsyncQueryableExecuter _asyncExecuter;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IClock _clock;
        private readonly ISettingProvider _settingProvider;
        private readonly IStudentsAppService _studentsAppService;
        private readonly IRepository<IdentityUser, Guid> _appUserRepository;
        private readonly IResourceRepository _resourceRepository;
        private readonly ISubscriptionPaymentManager _subscriptionPaymentManager;
        private readonly ILogger _logger;

        public SubscriptionPaymentTotalCheckJob(
            ISubscriptionRepository subscriptionRepository,
            IStringLocalizer<ECResource> localizer,
            ICurrentTenant currentTenant,
            IAsyncQueryableExecuter asyncExecuter,
            IUnitOfWorkManager unitOfWorkManager,
            IDistributedEventBus distributedEventBus,
            IClock clock,
            ISettingProvider settingProvider,
            IStudentsAppService studentsAppService,
            IRepository<IdentityUser, Guid> appUserRepository,
            IResourceRepository resourceRepository,
            ISubscriptionPaymentManager subscriptionPaymentManager,
            ILogger<SubscriptionPaymentTotalCheckJob> logger
        )
        {
            _subscriptionRepository = subscriptionRepository;
            _localizer = localizer;
            _currentTenant = currentTenant;
            _asyncExecuter = asyncExecuter;
            _unitOfWorkManager = unitOfWorkManager;
            _distributedEventBus = distributedEventBus;
            _clock = clock;
            _settingProvider = settingProvider;
            _studentsAppService = studentsAppService;
            _appUserRepository = appUserRepository;
            _resourceRepository = resourceRepository;
            _subscriptionPaymentManager = subscriptionPaymentManager;
            _logger = logger;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(SubscriptionPaymentTotalCheckJobArgs args)
        {
            // requiresNew: true starts a separate unit of work even when one is already active. It
            // is committed only by the CompleteAsync at the end, so an exception escaping outside
            // the loop skips the commit.
            using var uow = _unitOfWorkManager.Begin(requiresNew: true);
            // Switching the current tenant makes ABP's tenant filter limit the repository queries
            // to args.TenantId. This scope ends before the unit of work completes.
            using (_currentTenant.Change(args.TenantId))
            {
                // The inner join drops any subscription whose resource row is missing. The null
                // check on Amount excludes subscriptions that have no amount to compare the paid
                // total against.
                var query = from s in await _subscriptionRepository.GetQueryableAsync()
                            join r in await _resourceRepository.GetQueryableAsync() on s.ResourceId equals r.Id
                            where s.IsActive && s.Amount != null && r.IsCheckSubscriptionPaymentTotalEnabled
                            select new { Subscription = s, Resource = r };
                var subscriptions = await _asyncExecuter.ToListAsync(query);
                _logger.LogInformation($"Tenant {args.TenantId} payment total checked Subscriptions count:{subscriptions.Count}");

                foreach (var item in subscriptions)
                {
                    var subscription = item.Subscription;
                    try
                    {
                        var totalPaymentAmount = await _subscriptionPaymentManager.GetSubscriptionTotalPaymentAmountAsync(subscription.TenantId, subscription.Id);
                        // Amount is known to be non-null from the query filter. Example: with
                        // Amount 500, a paid total of 500 or more is skipped. A paid total of 300
                        // publishes the event with Amount 500 and TotalPaymentAmount 300.
                        if (totalPaymentAmount >= subscription.Amount!.Value)
                        {
                            continue;
                        }

                        // The student lookup may yield null, which the null-conditional reads
                        // below allow. The user is fetched with GetAsync, which throws when the
                        // user does not exist and sends this subscription to the catch block.
                        var student = await _studentsAppService.GetByUserAsync(subscription.AppUserId);
                        var user = await _appUserRepository.GetAsync(subscription.AppUserId);
                        // IsSendSms is true only when a student was found and is active. A missing
                        // or inactive student still gets the event, with IsSendSms false. UserName
                        // joins surname and name with no separator.
                        await _distributedEventBus.PublishAsync(new SubscriptionPaymentTotalInsufficientEto
                        {
                            TenantId = subscription.TenantId,
                            StudentId = student?.Id,
                            UserId = subscription.AppUserId,
                            StudentName = student?.Name,
                            StudentNumber = student?.SerialNumber,
                            UserName = user.Surname + user.Name,
                            ResourceName = item.Resource.DisplayName,
                            SubscriptionId = subscription.Id,
                            Amount = subscription.Amount.Value,
                            TotalPaymentAmount = totalPaymentAmount,
                            IsSendSms = student?.IsActive == true
                        });
                        _logger.LogInformation($"{item.Resource.DisplayName} for {student?.Name}({student?.SerialNumber} {user.Surname + user.Name}) has been paid {totalPaymentAmount} of {subscription.Amount}");
                    }
                    catch (Exception ex)
                    {
                        // Catching per subscription means a failed lookup or publish is logged
                        // with the subscription's display name while the loop continues with the
                        // rest.
                        _logger.LogError(ex, $"Payment total of subscription {subscription.DisplayName} couldn't be checked");
                    }
                }
            }
            await uow.CompleteAsync();
        }
    }
}
