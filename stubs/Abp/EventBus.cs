// Stand-in for ABP's distributed event bus (Volo.Abp.EventBus): PublishAsync hands the event to every
// registered IDistributedEventHandler<TEvent>, in process: when the unit of work it is published in completes
// (as ABP does by default), or at once outside a unit of work. Volo.Abp.EventBus.Local: only its namespace is imported.
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler { }
}

namespace Volo.Abp.EventBus.Distributed
{
    using System;
    using Volo.Abp.EventBus;

    public interface IDistributedEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
    }

    public class InProcessDistributedEventBus : IDistributedEventBus, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public InProcessDistributedEventBus(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class
        {
            var unitOfWork = _serviceProvider.GetRequiredService<IUnitOfWorkManager>().Current;
            if (onUnitOfWorkComplete && unitOfWork != null)
            {
                unitOfWork.OnCompleted(() => TriggerHandlersAsync(eventData));
                return Task.CompletedTask;
            }
            return TriggerHandlersAsync(eventData);
        }

        private async Task TriggerHandlersAsync<TEvent>(TEvent eventData) where TEvent : class
        {
            foreach (var handler in _serviceProvider.GetServices<IDistributedEventHandler<TEvent>>())
            {
                await handler.HandleEventAsync(eventData);
            }
        }
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus { }
}
