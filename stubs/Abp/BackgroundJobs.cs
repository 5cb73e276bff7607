// Stand-in for ABP's background jobs and workers on Quartz (Volo.Abp.BackgroundJobs(.Quartz),
// Volo.Abp.BackgroundWorkers(.Quartz)): the scheduler starts with the program; a worker is a Quartz job
// resolved from a new DI scope at each firing; EnqueueAsync runs the matching AsyncBackgroundJob<TArgs>
// through Quartz, in its own scope, with its arguments carried as JSON. AbpBackgroundWorkerOptions.IsEnabled = false
// leaves the scheduler stopped (as ABP does), so that tests run workers and jobs themselves.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using Volo.Abp.Application;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.BackgroundJobs
{
    public enum BackgroundJobPriority : byte
    {
        Low = 5,
        BelowNormal = 10,
        Normal = 15,
        AboveNormal = 20,
        High = 25
    }

    public interface IAsyncBackgroundJob<in TArgs>
    {
        Task ExecuteAsync(TArgs args);
    }

    public abstract class AsyncBackgroundJob<TArgs> : IAsyncBackgroundJob<TArgs>
    {
        public abstract Task ExecuteAsync(TArgs args);
    }
}

namespace Volo.Abp.BackgroundJobs.Quartz
{
    public class QuartzBackgroundJobManager : ITransientDependency
    {
        public const string ArgsKey = "Args";

        private readonly IScheduler _scheduler;

        public QuartzBackgroundJobManager(IScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        public async Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            var job = JobBuilder.Create<QuartzJobExecutionAdapter<TArgs>>()
                .UsingJobData(ArgsKey, JsonConvert.SerializeObject(args))
                .Build();
            var trigger = TriggerBuilder.Create()
                .StartAt(DateTimeOffset.Now.Add(delay ?? TimeSpan.Zero))
                .WithPriority((int)priority)
                .Build();
            await _scheduler.ScheduleJob(job, trigger);
            return job.Key.ToString();
        }
    }

    public class QuartzJobExecutionAdapter<TArgs> : IJob
    {
        private readonly IAsyncBackgroundJob<TArgs> _job;
        private readonly ILogger<QuartzJobExecutionAdapter<TArgs>> _logger;

        public QuartzJobExecutionAdapter(IAsyncBackgroundJob<TArgs> job, ILogger<QuartzJobExecutionAdapter<TArgs>> logger)
        {
            _job = job;
            _logger = logger;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            var args = JsonConvert.DeserializeObject<TArgs>(context.JobDetail.JobDataMap.GetString(QuartzBackgroundJobManager.ArgsKey)!)!;
            try
            {
                await _job.ExecuteAsync(args);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Background job {Job} failed", _job.GetType().Name);
                // A failed job is logged and handed to Quartz once. ABP's Quartz adapter instead
                // reschedules the job according to its retry options before giving up, which this
                // stub never does.
                throw new JobExecutionException(exception);
            }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public interface IBackgroundWorker
    {
    }

    public class AbpBackgroundWorkerOptions
    {
        public bool IsEnabled { get; set; } = true;
    }
}

namespace Volo.Abp.BackgroundWorkers.Quartz
{
    using Volo.Abp.BackgroundWorkers;

    public abstract class QuartzBackgroundWorkerBase : IBackgroundWorker, IJob, ITransientDependency, IHasLazyServiceProvider
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null!;

        public IJobDetail JobDetail { get; set; } = null!;
        public ITrigger Trigger { get; set; } = null!;
        public Func<IScheduler, Task>? ScheduleJob { get; set; }

        protected ILogger Logger => LazyServiceProvider?.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;

        public abstract Task Execute(IJobExecutionContext context);
    }

    /// <summary>Creates each Quartz job in a DI scope of its own, disposed when the job returns.</summary>
    public class ScopedJobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ConcurrentDictionary<IJob, IServiceScope> _scopes = new();

        public ScopedJobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            var scope = _serviceProvider.CreateScope();
            var job = (IJob)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, bundle.JobDetail.JobType);
            _scopes[job] = scope;
            return job;
        }

        public void ReturnJob(IJob job)
        {
            if (_scopes.TryRemove(job, out var scope))
            {
                scope.Dispose();
            }
        }
    }

    /// <summary>Holds the scheduler; shut down when the container is disposed.</summary>
    public class AbpQuartzScheduler : IDisposable
    {
        public IScheduler Scheduler { get; }

        public AbpQuartzScheduler(IServiceProvider serviceProvider)
        {
            Scheduler = new StdSchedulerFactory(new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "Zaltavan-" + Guid.NewGuid().ToString("N"),
                ["quartz.threadPool.maxConcurrency"] = "4"
            }).GetScheduler().GetAwaiter().GetResult();
            Scheduler.JobFactory = new ScopedJobFactory(serviceProvider);
        }

        public void Dispose() => Scheduler.Shutdown(false).GetAwaiter().GetResult();
    }

    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpBackgroundWorkersQuartzModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<AbpQuartzScheduler>();
            context.Services.AddSingleton(sp => sp.GetRequiredService<AbpQuartzScheduler>().Scheduler);
            context.Services.AddTransient(typeof(Volo.Abp.BackgroundJobs.Quartz.QuartzJobExecutionAdapter<>));
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            if (context.ServiceProvider.GetRequiredService<IOptions<AbpBackgroundWorkerOptions>>().Value.IsEnabled)
            {
                context.ServiceProvider.GetRequiredService<IScheduler>().Start().GetAwaiter().GetResult();
            }
        }
    }

    public static class BackgroundWorkerApplicationInitializationContextExtensions
    {
        /// <summary>Schedules the worker's job with its trigger (through the worker's own ScheduleJob when it has one).</summary>
        public static async Task AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context)
            where TWorker : QuartzBackgroundWorkerBase
        {
            using var scope = context.ServiceProvider.CreateScope();
            var worker = scope.ServiceProvider.GetRequiredService<TWorker>();
            var scheduler = context.ServiceProvider.GetRequiredService<IScheduler>();
            if (worker.ScheduleJob != null)
            {
                await worker.ScheduleJob(scheduler);
            }
            else
            {
                await scheduler.ScheduleJob(worker.JobDetail, worker.Trigger);
            }
        }
    }
}
