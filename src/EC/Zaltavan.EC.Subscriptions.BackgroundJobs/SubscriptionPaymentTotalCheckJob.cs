using System;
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

    }
}
