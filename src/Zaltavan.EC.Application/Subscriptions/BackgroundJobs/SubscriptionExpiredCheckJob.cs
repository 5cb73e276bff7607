/*
 * Ends subscriptions whose end date has passed, for one tenant per run. ExecuteAsync opens a new
 * unit of work, switches to the tenant from the args, and loads every active subscription that has
 * both dates set and an end date at or before the current UTC time. A subscription is ended only
 * after the resource's waiting days have also run out. The subscription manager does the ending,
 * and its result decides which distributed event is published. A failure while ending one
 * subscription is logged, and the loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Zaltavan.EC.Localization;
using Zaltavan.School.Students;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Zaltavan.EC.Subscriptions.BackgroundJobs
{
    /// <summary>
    /// Arguments for one run; TenantId chooses which tenant's subscriptions are checked.
    /// </summary>
    [Serializable]
    public class SubscriptionExpiredCheckJobArgs
    {
        public Guid? TenantId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
    }
    public class SubscriptionExpiredCheckJob : AsyncBackgroundJob<SubscriptionExpiredCheckJobArgs>, ITransientDependency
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
        private readonly Resources.IResourceRepository _resourceRepository;
        private readonly ISubscriptionManager _subscriptionManager;
        private readonly ILogger _logger;

        public SubscriptionExpiredCheckJob(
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
            Resources.IResourceRepository resourceRepository,
            ISubscriptionManager subscriptionManager,
            ILogger<SubscriptionExpiredCheckJob> logger)
        {
            _subscriptionRepository = subscriptionRepository;
            _localizer = localizer;
            _currentTenant = currentTenant;
            _asyncExecuter = asyncExecuter;
            _unitOfWorkManager = unitOfWorkManager;
            _distributedEventBus = distributedEventBus;
            _clock = clock;
            _studentsAppService = studentsAppService;
            _appUserRepository = appUserRepository;
            _resourceRepository = resourceRepository;
            _settingProvider = settingProvider;
            _subscriptionManager = subscriptionManager;
            _logger = logger;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(SubscriptionExpiredCheckJobArgs args)
        {
            // A new unit of work is started even inside an ambient one, so this run's changes are
            // saved together only when CompleteAsync at the end is reached.
            using var uow = _unitOfWorkManager.Begin(requiresNew: true);

            // Read once, so the query and every waiting-period comparison in the loop use the same
            // cutoff.
            DateTime utcNow = _clock.Now.ToUniversalTime();
            _logger.LogInformation("DateToCheck:" + utcNow.Date.ToString());

            using (_currentTenant.Change(args.TenantId))
            {
                // A subscription still inside its waiting period matches here on every run until
                // that period has passed and it is ended.
                var queryable = (await _subscriptionRepository.GetQueryableAsync()).Where(x =>
                  x.SubscriptionBeginDateUtc != null &&
                  x.SubscriptionEndDateUtc != null &&
                  x.SubscriptionEndDateUtc <= utcNow &&
                  x.IsActive
                  );
                var expiredSubscriptions = await _asyncExecuter.ToListAsync(queryable);
                _logger.LogInformation($"Tenant {args.TenantId} expired Subscriptions count:{expiredSubscriptions.Count}");
                foreach (var subscription in expiredSubscriptions)
                {
                    // These lookups sit outside the try block, so a failure here is not caught by
                    // the per-subscription handler below. The student and the user may be null,
                    // and the code after reads them with null-conditional access.
                    var student = await _studentsAppService.GetByUserAsync(subscription.AppUserId);
                    var appUser = await _appUserRepository.FindAsync(subscription.AppUserId);
                    var resource = await _resourceRepository.GetAsync(subscription.ResourceId);

                    var smsAllowed = false;
                    try
                    {
                        // The end date plus the resource's waiting days must be strictly before
                        // now, and missing waiting days count as zero. Example: an end date of the
                        // 10th 00:00 UTC with 3 waiting days gives the 13th 00:00. A run on the
                        // 12th skips the subscription and leaves it active, while a run on the
                        // 14th ends it.
                        if (
                            subscription.SubscriptionEndDateUtc.Value
                                .AddDays(resource.WaitingDayAfterExpire.GetValueOrDefault()) < utcNow
                            )
                        {
                            // SMS is allowed only for resources that are not one-time, and only
                            // when the student was found and is active and the user was found and
                            // is not deleted. A null student or user makes its comparison false.
                            if (!resource.IsOneTimeSubscription &&
                                student?.IsActive == true && appUser?.IsDeleted == false)
                            {
                                smsAllowed = true;
                            }

                            // Success and AssignedToAnotherResource each publish their own event;
                            // any other result publishes nothing.
                            var result = await _subscriptionManager.EndSubscriptionAsync(subscription, resource, utcNow);
                            if (result == EndSubscriptionResult.Success)
                            {
                                // UserName joins the surname and the name with no separator, and a
                                // missing user gives an empty string. ExpiringDateTime is the
                                // stored UTC end date converted to the server's local time.
                                await _distributedEventBus.PublishAsync(
                                new SubscriptionExpiredEto
                                {
                                    TenantId = subscription.TenantId,
                                    StudentId = student?.Id,
                                    UserId = subscription.AppUserId,
                                    StudentName = student?.Name,
                                    StudentNumber = student?.SerialNumber,
                                    UserName = appUser?.Surname + appUser?.Name,
                                    ResourceName = resource?.DisplayName,
                                    SubscriptionId = subscription.Id,
                                    ExpiringDateTime = subscription.SubscriptionEndDateUtc.Value.ToLocalTime(),
                                    IsSendSms = smsAllowed
                                });
                            }
                            else if (result == EndSubscriptionResult.AssignedToAnotherResource)
                            {
                                // Carries the same student, user and resource details as the
                                // expired event, but no subscription id or expiry time.
                                await _distributedEventBus.PublishAsync(
                                    new SubscriptionAssignedToAnotherResourceEto
                                    {
                                        TenantId = subscription.TenantId,
                                        StudentId = student?.Id,
                                        UserId = subscription.AppUserId,
                                        StudentName = student?.Name,
                                        StudentNumber = student?.SerialNumber,
                                        UserName = appUser?.Surname + appUser?.Name,
                                        ResourceName = resource?.DisplayName,
                                        IsSendSms = smsAllowed
                                    });
                            }

                            // Written for every manager result, including results that publish no
                            // event.
                            _logger.LogInformation($"{resource?.DisplayName} for {student?.Name} ({student?.SerialNumber} {appUser?.Surname + appUser?.Name}) expired on {utcNow}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and swallowed here, so one failing subscription
                        // does not stop the rest from being processed.
                        _logger.LogError($"Subscription{subscription.DisplayName} with resource {resource?.DisplayName} for {student?.Name}({student?.SerialNumber} {appUser?.Surname + appUser?.Name}) has been expired but tenant couldn't be made passive !");
                        _logger.LogError(ex, ex.Message); 
                    }
                }
            }
            await uow.CompleteAsync();
        }
    }
}
