/*
 * Collects every subscription event the program publishes into one list, in the order the handlers
 * are called, for tests to assert on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Tests
{
    /// <summary>Records the events the program publishes; registered like the program's own handlers.</summary>
    public class EventRecorder : ISingletonDependency,
        IDistributedEventHandler<SubscriptionCreatedEto>, IDistributedEventHandler<SubscriptionExtendedEto>,
        IDistributedEventHandler<SubscriptionExpiredEto>, IDistributedEventHandler<SubscriptionAssignedToAnotherResourceEto>,
        IDistributedEventHandler<SubscriptionWillExpireEto>, IDistributedEventHandler<UserNotSubscribedResourceTypeEto>,
        IDistributedEventHandler<SubscriptionPaymentTotalInsufficientEto>,
        IDistributedEventHandler<SubscriptionItemConsumedEto>, IDistributedEventHandler<SubscriptionItemUndoConsumeEto>
    {
        /// <summary>
        /// A single list serves every event type. Because the recorder is a singleton, the instance
        /// the bus calls is the one a test resolves.
        /// </summary>
        public List<object> Events { get; } = new();
        /// <summary>
        /// Adding to the list takes a lock on it, so handler calls that overlap cannot corrupt it.
        /// Reads of Events take no lock.
        /// </summary>
        private Task Add(object e) { lock (Events) Events.Add(e); return Task.CompletedTask; }
        /// <summary>
        /// Each overload only records its event. Which types are recorded is set by the handler
        /// interfaces the class declares.
        /// </summary>
        public Task HandleEventAsync(SubscriptionCreatedEto e) => Add(e);
        public Task HandleEventAsync(SubscriptionExtendedEto e) => Add(e);
        public Task HandleEventAsync(SubscriptionExpiredEto e) => Add(e);
        public Task HandleEventAsync(SubscriptionAssignedToAnotherResourceEto e) => Add(e);
        public Task HandleEventAsync(SubscriptionWillExpireEto e) => Add(e);
        public Task HandleEventAsync(UserNotSubscribedResourceTypeEto e) => Add(e);
        public Task HandleEventAsync(SubscriptionPaymentTotalInsufficientEto e) => Add(e);
        public Task HandleEventAsync(SubscriptionItemConsumedEto e) => Add(e);
        public Task HandleEventAsync(SubscriptionItemUndoConsumeEto e) => Add(e);
    }
}
