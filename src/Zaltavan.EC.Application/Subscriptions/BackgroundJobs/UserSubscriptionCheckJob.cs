/*
 * Background job that, for one tenant, collects all active students in the ongoing grade page by
 * page. For each student linked to an app user, it asks the subscription manager for resource
 * types the user has not subscribed to. It publishes one UserNotSubscribedResourceTypeEto per
 * returned resource type and logs each one. The work runs in a new unit of work inside a tenant
 * scope set from the arguments. An exception from any student ends the run before the unit of work
 * is completed.
 */
using System;
using System.Collections.Generic;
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
using Zaltavan.School.Grades;

namespace Zaltavan.EC.Subscriptions.BackgroundJobs
{
    [Serializable]
    public class UserSubscriptionCheckJobArgs
    {
        public Guid? TenantId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }

    }
    public class UserSubscriptionCheckJob : AsyncBackgroundJob<UserSubscriptionCheckJobArgs>, ITransientDependency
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
        private readonly IGradeAppService _gradeAppService;
        private readonly IRepository<IdentityUser, Guid> _appUserRepository;
        private readonly IResourceRepository _resourceRepository;
        private readonly ISubscriptionManager _subscriptionManager;
        private readonly ILogger _logger;

        public UserSubscriptionCheckJob(
            ISubscriptionRepository subscriptionRepository,
            IStringLocalizer<ECResource> localizer,
            ICurrentTenant currentTenant,
            IAsyncQueryableExecuter asyncExecuter,
            IUnitOfWorkManager unitOfWorkManager,
            IDistributedEventBus distributedEventBus,
            IClock clock,
            ISettingProvider settingProvider,
            IStudentsAppService studentsAppService,
            IGradeAppService gradeAppService,
             IRepository<IdentityUser, Guid> appUserRepository,
            IResourceRepository resourceRepository,
            ISubscriptionManager subscriptionManager,
            ILogger<UserSubscriptionCheckJob> logger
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
            _gradeAppService = gradeAppService;
            _appUserRepository = appUserRepository;
            _resourceRepository = resourceRepository;
            _subscriptionManager = subscriptionManager;
            _logger = logger;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(UserSubscriptionCheckJobArgs args)
        {
            // A new unit of work is started even inside the attribute's one, and CompleteAsync
            // commits it only after every student has been handled.
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                using (_currentTenant.Change(args.TenantId))
                {
                    // When no grade is ongoing, gradeId is null and that null goes straight into
                    // the student filter.
                    var onGoingGrade = await _gradeAppService.GetOnGoingGradeAsync(args.TenantId);
                    var gradeId = onGoingGrade?.Id;
                    var students = new List<StudentWithNavigationPropertiesDto>();
                    PagedResultDto<StudentWithNavigationPropertiesDto> page;
                    // Pages through students using the number already collected as SkipCount.
                    // Example: with MaxMaxResultCount at 1000 and TotalCount 2500, pages of 1000,
                    // 1000 and 500 arrive. After that, 2500 is not below 2500 and the loop stops.
                    do
                    {
                        page = await _studentsAppService.GetListAsync(
                            new GetStudentsInput()
                            {
                                IsActive = true,
                                GradeId = gradeId,
                                SkipCount = students.Count,
                                MaxResultCount = LimitedResultRequestDto.MaxMaxResultCount
                            });
                        // The empty-page test also ends the loop when TotalCount claims more rows
                        // than the pages return, so the loop cannot run forever.
                        students.AddRange(page.Items);
                    }
                    while (page.Items.Count > 0 && students.Count < page.TotalCount);

                    foreach (var item in students)
                    {
                        // Students without a linked app user are skipped, because both the user
                        // lookup and the subscription check key on that id.
                        if (item.Student.AppUserId != null)
                        {
                            // FindAsync returns null for a missing user instead of throwing. The
                            // student is still processed, and UserName becomes an empty string
                            // through the null-conditional reads.
                            var user = await _appUserRepository.FindAsync(item.Student.AppUserId.Value);
                            // Each returned resource type produces one event and one log line, and
                            // an empty list produces none.
                            var resourceTypes = await _subscriptionManager.GetUserNotSubscribedResourceTypesAsync(args.TenantId, item.Student.AppUserId.Value);

                            if (resourceTypes.Count > 0)
                            {
                                foreach (var resourceType in resourceTypes)
                                {
                                    // The event's TenantId is taken from the resource type rather
                                    // than from args.TenantId.
                                    await _distributedEventBus.PublishAsync(new UserNotSubscribedResourceTypeEto()
                                    {
                                        TenantId = resourceType.TenantId,
                                        StudentId = item.Student.Id,
                                        UserId = item.Student.AppUserId.Value,
                                        StudentName = item.Student.Name,
                                        StudentNumber = item.Student.SerialNumber,
                                        UserName = user?.Surname + user?.Name,
                                        ResourceTypeName = resourceType.DisplayName,
                                    });

                                    // Logs after each publish, giving one line per student and
                                    // resource type.
                                    _logger.LogInformation($"Tenant {args.TenantId}, {user?.Surname + user?.Name} ({item.Student.Name}, {item.Student.SerialNumber}) has not subscribed {resourceType.DisplayName}");
                                }
                            }

                        }

                    }
                }
                await uow.CompleteAsync();
            }
        }

    }
}
