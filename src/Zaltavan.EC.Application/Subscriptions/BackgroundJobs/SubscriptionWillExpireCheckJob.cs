/*
 * Background job that, for one tenant, finds active subscriptions whose end date falls exactly a
 * configured number of days from now. For each one that passes checks on its resource, student and
 * user, it publishes a SubscriptionWillExpireEto. Before querying, it sets the culture from the
 * tenant's default language setting, reads the notice day count and builds a UTC target date. It
 * then selects subscriptions ending on that date. Errors on one subscription are logged without
 * stopping the others, and the whole run uses its own new unit of work inside a tenant scope.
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
using Volo.Abp.Localization;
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

namespace Zaltavan.EC.Subscriptions.BackgroundJobs
{
    [Serializable]
    public class SubscriptionWillExpireCheckJobArgs
    {
        public Guid? TenantId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
    }
    public class SubscriptionWillExpireCheckJob : AsyncBackgroundJob<SubscriptionWillExpireCheckJobArgs>, ITransientDependency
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
        private readonly ILogger _logger;

        public SubscriptionWillExpireCheckJob(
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
            ILogger<SubscriptionWillExpireCheckJob> logger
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
            _logger = logger;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(SubscriptionWillExpireCheckJobArgs args)
        {
            // requiresNew: true gives the job its own unit of work, committed only by
            // CompleteAsync after the loop. An exception outside the per-subscription catch skips
            // that commit.
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                // The tenant scope makes the setting reads and repository queries below resolve
                // for args.TenantId.
                using (_currentTenant.Change(args.TenantId))
                {
                    // The setting is read as a culture name and a UI culture name separated by a
                    // semicolon. When it is null or empty, the fallback makes both parts zh-Hans.
                    var defaultCultureName = await _settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
                    if (string.IsNullOrEmpty(defaultCultureName)) defaultCultureName = "zh-Hans;zh-Hans";

                    var defaultLanguageName = "zh-Hans";
                    var defaultUICultureName = "zh-Hans";

                    // A value with no semicolon, such as "en", splits into one part and leaves
                    // both names at zh-Hans. A value of "en;en-US" passes "en" as the first
                    // argument and "en-US" as the second.
                    if (defaultCultureName.Split(";").Length > 1)
                    {
                        defaultLanguageName = defaultCultureName.Split(";")[0];
                        defaultUICultureName = defaultCultureName.Split(";")[1];
                    }

                    // Sets the culture for the rest of this job's work, so culture-dependent
                    // formatting such as the date in the log line below follows the tenant's
                    // setting.
                    CultureHelper.Use(defaultLanguageName, defaultUICultureName);
                    // Falls back to 0 when the setting has no value, in which case the target is
                    // the current day.
                    var subscriptionRemainingDays = await _settingProvider.GetAsync("EC.Subscription.SubscriptionExpireNotifyDayCount", 0);

                    // Example: with the setting at 3, the target is now plus three days at the
                    // same time of day. That value is converted with ToUniversalTime, and only its
                    // date part is compared, so the compared day is the UTC day.
                    var checkRemainingDaysDate = _clock.Now;
                    checkRemainingDaysDate = checkRemainingDaysDate.AddDays(subscriptionRemainingDays);
                    checkRemainingDaysDate = checkRemainingDaysDate.ToUniversalTime();
                    _logger.LogInformation("DateToCheckRemaining:" + checkRemainingDaysDate.Date.ToString());

                    // Both begin and end dates must be set, and the end date's date part must
                    // equal the target date. As a result, each subscription matches on one day
                    // only for a given day count.
                    var query = (await _subscriptionRepository.GetQueryableAsync()).
                        Where(x=>x.SubscriptionBeginDateUtc != null && x.SubscriptionEndDateUtc != null)
                        .Where(x => x.SubscriptionEndDateUtc.Value.Date == checkRemainingDaysDate.Date && x.IsActive);

                    var subscriptions = await _asyncExecuter.ToListAsync(query);

                    _logger.LogInformation($"Tenant {args.TenantId} will expire Subscriptions count:{subscriptions.Count}");

                    foreach (var subscription in subscriptions)
                    {
                        try
                        {
                            // The student is looked up by the subscription's app user id. A
                            // missing user makes GetAsync throw, and the subscription goes to the
                            // catch block.
                            var student = await _studentsAppService.GetByUserAsync(subscription.AppUserId);                            
                            var user = await _appUserRepository.GetAsync(subscription.AppUserId);
                            var resource = await _resourceRepository.FirstOrDefaultAsync(x => x.Id == subscription.ResourceId);
                            // Events are sent only for resources that are not one-time
                            // subscriptions, and only when the student is active and the user is
                            // not soft-deleted.
                            if (resource.IsOneTimeSubscription == false && student.IsActive && user.IsDeleted == false)
                            {
                                await _distributedEventBus.PublishAsync(new SubscriptionWillExpireEto()
                                {
                                    TenantId = subscription.TenantId,
                                    StudentId = student?.Id,
                                    UserId = subscription.AppUserId,
                                    StudentName = student?.Name,
                                    StudentNumber = student?.SerialNumber,
                                    UserName = user?.Surname + user?.Name,
                                    ResourceName = resource?.DisplayName,
                                    SubscriptionRemainingDays = subscriptionRemainingDays,
                                });

                                // The remaining days in the event and the log are the configured
                                // day count, not a per-subscription calculation. This holds
                                // because every selected subscription ends on the same target
                                // date.
                                _logger.LogInformation($"{resource?.DisplayName} for {student?.Name}({student?.SerialNumber} {user?.Surname + user?.Name}) will expire in {subscriptionRemainingDays} day(s)");

                            }

                        }
                        catch (Exception ex)
                        {   
                            // Logs the exception with its own message and moves on to the next
                            // subscription.
                            _logger.LogError(ex, ex.Message);
                        }
                    }
                }
                await uow.CompleteAsync();
            }
        }

    }
}
