/*
 * A Quartz worker that fires daily at 00:05:00 and queues a SubscriptionItemStatusUpdateJob for
 * every tenant not marked deleted, then one for the host with a null TenantId. Each job gets a
 * time window covering the whole previous local calendar day, expressed in UTC. The constructor
 * builds the JobDetail and Trigger under the class name, and ScheduleJob adds them only if the
 * scheduler does not already hold that job key.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundJobs.Quartz;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

using Volo.Abp.Domain.Repositories;
using System.Linq.Expressions;
using Volo.Saas.Tenants;
using Volo.Abp.Linq;
using Zaltavan.EC.Subscriptions.BackgroundJobs;

namespace Zaltavan.EC.Subscriptions.BackgroundWorkers
{
    public class SubscriptionItemStatusUpdateWorker : QuartzBackgroundWorkerBase
    {
        private readonly QuartzBackgroundJobManager _quartzBackgroundJobManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<Tenant, Guid> _tenantRepository;
        private readonly IClock _clock;
        private readonly IAsyncQueryableExecuter _asyncExecuter;

        public SubscriptionItemStatusUpdateWorker(
            QuartzBackgroundJobManager quartzBackgroundJobManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Tenant, Guid> tenantRepository,
            IClock clock,
            IAsyncQueryableExecuter asyncExecuter
        )
        {
            _quartzBackgroundJobManager = quartzBackgroundJobManager;
            _unitOfWorkManager = unitOfWorkManager;
            _tenantRepository = tenantRepository;
            _clock = clock;
            _asyncExecuter = asyncExecuter;
            JobDetail = JobBuilder
                .Create<SubscriptionItemStatusUpdateWorker>()
                .WithIdentity(nameof(SubscriptionItemStatusUpdateWorker))
                .Build();
            Trigger = TriggerBuilder.Create()
                .WithIdentity(nameof(SubscriptionItemStatusUpdateWorker))
                .StartNow()
                .WithCronSchedule("0 5 0 * * ?")
                .Build();
            // Skipping an existing key avoids a duplicate-identity error when the job store
            // already holds this job from an earlier start.
            ScheduleJob = async scheduler =>
            {
                if (!await scheduler.CheckExists(JobDetail.Key))
                {
                    await scheduler.ScheduleJob(JobDetail, Trigger);
                }
            };
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            // A new unit of work wraps the tenant read because the Quartz callback runs outside
            // any request scope.
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                var query = (await _tenantRepository.GetQueryableAsync()).Where(t => t.IsDeleted == false);

                List<Tenant> tenants = await _asyncExecuter.ToListAsync(query);

                if (tenants.Count > 0)
                {
                    foreach (var t in tenants)
                    {
                        // The window comes from the machine's local DateTime.Now, not from _clock.
                        // Date keeps the Local kind, so ToUniversalTime shifts it. Example at
                        // UTC+8 running on day D: Begin is local D-1 00:00:00, which is D-2
                        // 16:00:00 UTC; End is local D-1 23:59:59, which is D-1 15:59:59 UTC.
                        await _quartzBackgroundJobManager.EnqueueAsync(new SubscriptionItemStatusUpdateJobArgs()
                        {
                            TenantId = t.Id,
                            BeginTime = DateTime.Now.Date.AddDays(-1).ToUniversalTime(),
                            EndTime = DateTime.Now.Date.AddSeconds(-1).ToUniversalTime()
                        }, BackgroundJobPriority.Normal);
                        Logger.LogInformation($"Tenant {t.Id} created a {nameof(SubscriptionItemStatusUpdateJob)} background worker on {_clock.Now}");
                    }

                }

                // The host job, with a null TenantId, gets the same previous-day window and is
                // queued whether or not any tenant exists.
                await _quartzBackgroundJobManager.EnqueueAsync(new SubscriptionItemStatusUpdateJobArgs()
                {
                    TenantId = null,
                    BeginTime = DateTime.Now.Date.AddDays(-1).ToUniversalTime(),
                    EndTime = DateTime.Now.Date.AddSeconds(-1).ToUniversalTime()
                }, BackgroundJobPriority.Normal);
                Logger.LogInformation($"Host created a {nameof(SubscriptionItemStatusUpdateJob)} background worker on {_clock.Now}");

                // Without completion the unit of work would roll back on disposal.
                await uow.CompleteAsync();
            }


        }
    }
}
