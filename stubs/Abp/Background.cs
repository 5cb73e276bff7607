// Stand-in for the namespaces of ABP's background jobs and workers (Volo.Abp.BackgroundJobs,
// Volo.Abp.BackgroundWorkers, Volo.Abp.BackgroundWorkers.Quartz): only their placement so far.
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
}

namespace Volo.Abp.BackgroundWorkers
{
    public interface IBackgroundWorker { }
}

namespace Volo.Abp.BackgroundWorkers.Quartz
{
    public interface IQuartzBackgroundWorker : IBackgroundWorker { }
}
