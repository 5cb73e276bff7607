/*
 * Serializable data holder with an optional tenant id and a begin and end time for a subscription
 * background job.
 */
using System;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;

namespace Zaltavan.EC.Subscriptions.BackgroundJobs
{
    [Serializable]
    public class SubscriptionItemStatusUpdateJobArgs
    {
        public Guid? TenantId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
