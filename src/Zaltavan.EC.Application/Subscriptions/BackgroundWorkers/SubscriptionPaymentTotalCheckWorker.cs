/*
 * A Quartz worker that fires daily at 11:34:00, two minutes before the expired-check worker, and
 * queues background jobs. Each run loads every tenant not marked deleted and enqueues one
 * SubscriptionPaymentTotalCheckJob per tenant, followed by one for the host with a null TenantId.
 * The job and trigger share the class name as identity and are registered only when the scheduler
 * lacks that key. Execute only enqueues; the payment totals are handled by the queued job.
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
    public class SubscriptionPaymentTotalCheckWorker : QuartzBackgroundWorkerBase
    {
        private readonly QuartzBackgroundJobManager _quartzBackgroundJobManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<Tenant, Guid> _tenantRepository;
        private readonly IClock _clock;
        private readonly IAsyncQueryableExecuter _asyncExecuter;

        public SubscriptionPaymentTotalCheckWorker(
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
                .Create<SubscriptionPaymentTotalCheckWorker>()
                .WithIdentity(nameof(SubscriptionPaymentTotalCheckWorker))
                .Build();
            Trigger = TriggerBuilder.Create()
                .WithIdentity(nameof(SubscriptionPaymentTotalCheckWorker))
                .StartNow()
                .WithCronSchedule("0 34 11 * * ?")
                .Build();
            // The existence check lets the worker start repeatedly against a persistent store
            // without a duplicate-job error.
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
            // requiresNew gives the tenant query its own unit of work, independent of any
            // surrounding one.
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                var query = (await _tenantRepository.GetQueryableAsync()).Where(t => t.IsDeleted == false);

                List<Tenant> tenants = await _asyncExecuter.ToListAsync(query);

                // An empty tenant list skips straight to the host job.
                if (tenants.Count > 0)
                {
                    foreach (var t in tenants)
                    {
                        // Both window bounds are set to the current clock time, read separately
                        // per property.
                        await _quartzBackgroundJobManager.EnqueueAsync(new SubscriptionPaymentTotalCheckJobArgs()
                        {
                            TenantId = t.Id,
                            BeginTime = _clock.Now,
                            EndTime = _clock.Now
                        }, BackgroundJobPriority.Normal);
                        Logger.LogInformation($"Tenant {t.Id} created a {nameof(SubscriptionPaymentTotalCheckJob)} background worker on {_clock.Now}");
                    }
                }

                // The host job is always enqueued after the tenant jobs, with a null TenantId
                // marking host scope.
                await _quartzBackgroundJobManager.EnqueueAsync(new SubscriptionPaymentTotalCheckJobArgs()
                {
                    TenantId = null,
                    BeginTime = _clock.Now,
                    EndTime = _clock.Now
                }, BackgroundJobPriority.Normal);
                Logger.LogInformation($"Host created a {nameof(SubscriptionPaymentTotalCheckJob)} background worker on {_clock.Now}");

                // Marks the unit of work complete so disposal commits rather than rolls back.
                await uow.CompleteAsync();
            }


        }
    }
}
