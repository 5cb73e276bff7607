/*
 * Every day at 11:32:00, Execute reads the tenants not marked deleted and queues one
 * SubscriptionWillExpireCheckJob for each of them, plus one for the host with a null tenant. The
 * constructor builds JobDetail and Trigger under the same name. ScheduleJob registers them only
 * when the job key is not yet in the scheduler. All queuing runs inside a fresh unit of work,
 * which is completed after the last job is queued.
 */
using System.Data;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Quartz;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.BackgroundJobs.Quartz;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Linq;
using Zaltavan.EC.Subscriptions.BackgroundJobs;
using Volo.Saas.Tenants;

namespace Zaltavan.EC.Subscriptions.BackgroundWorkers
{
    public class SubscriptionWillExpireCheckWorker : QuartzBackgroundWorkerBase
    {
        private readonly QuartzBackgroundJobManager _quartzBackgroundJobManager;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IRepository<Tenant, Guid> _tenantRepository;
        private readonly IClock _clock;
        private readonly IAsyncQueryableExecuter _asyncExecuter;

        public SubscriptionWillExpireCheckWorker(
            QuartzBackgroundJobManager quartzBackgroundJobManager,
            IUnitOfWorkManager unitOfWorkManager,
            IRepository<Tenant, Guid> tenantRepository,
            IClock clock,
            IAsyncQueryableExecuter asyncExecuter)
        {
            _quartzBackgroundJobManager = quartzBackgroundJobManager;
            _unitOfWorkManager = unitOfWorkManager;
            _tenantRepository = tenantRepository;
            _clock = clock;
            _asyncExecuter = asyncExecuter;

            JobDetail = JobBuilder.Create<SubscriptionWillExpireCheckWorker>()
                .WithIdentity(nameof(SubscriptionWillExpireCheckWorker))
                .Build();

            // The cron fields are seconds, minutes, hours, day of month, month and day of week, so
            // "0 32 11 * * ?" fires daily at 11:32:00.
            Trigger = TriggerBuilder.Create()
                .WithIdentity(nameof(SubscriptionWillExpireCheckWorker))
                .StartNow()
                .WithCronSchedule("0 32 11 * * ?")
                .Build();

            //Schedule the job to run! Quartz will manage it.
            ScheduleJob = async scheduler =>
            {                
                var jobDetail = JobDetail;
                //When it is restarted Quartz won't create the job, because it already exists.
                if (!await scheduler.CheckExists(jobDetail.Key))
                {
                    // When the job already exists this call is skipped, so an edited cron
                    // expression is not applied to the stored job.
                    await scheduler.ScheduleJob(jobDetail, Trigger);
                }
            };
        }

        public override async Task Execute(IJobExecutionContext context)
        {                       
            // requiresNew gives each run its own unit of work instead of joining an ambient one;
            // if an exception escapes before CompleteAsync, it is disposed without being
            // completed.
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {                
                //查询所有租户
                var query = (await _tenantRepository.GetQueryableAsync()).Where(t => t.IsDeleted == false);
                var tenants = await _asyncExecuter.ToListAsync(query);
                if (tenants.Count > 0)
                {                    
                    // Each tenant gets its own job carrying its Id; BeginTime and EndTime read the
                    // clock separately and may differ slightly. With three active tenants, four
                    // jobs are queued in total.
                    foreach (var t in tenants)
                    {
                        //创建子租户数据库任务
                        await _quartzBackgroundJobManager.EnqueueAsync(
                            new SubscriptionWillExpireCheckJobArgs
                            {
                                TenantId = t.Id,
                                BeginTime = _clock.Now,
                                EndTime = _clock.Now
                            },
                            priority: BackgroundJobPriority.Normal);
                        Logger.LogInformation($"Tenant {t.Id} created a {nameof(SubscriptionWillExpireCheckJob)} background worker on {_clock.Now}");
                    }
                }

                // The host job is queued on every run, even when the tenant list is empty.
                await _quartzBackgroundJobManager.EnqueueAsync(
                    new SubscriptionWillExpireCheckJobArgs
                    {
                        TenantId = null,
                        BeginTime = _clock.Now,
                        EndTime = _clock.Now
                    },
                    priority: BackgroundJobPriority.Normal);
                Logger.LogInformation($"Host created a {nameof(SubscriptionWillExpireCheckJob)} background worker on {_clock.Now}");


                await uow.CompleteAsync();
            }

        }

    }
}
