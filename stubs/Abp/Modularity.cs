// Stand-in for ABP's module system and conventional dependency injection (Volo.Abp.Modularity,
// Volo.Abp.DependencyInjection): modules are started through their [DependsOn] graph, and the classes of
// each module's assembly are registered by their marker interfaces. Application services and classes that
// carry [Authorize] or [UnitOfWork] are registered as Castle class proxies (see Interception.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.DependencyInjection
{
    public interface ITransientDependency { }
    public interface ISingletonDependency { }
    public interface IScopedDependency { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisableConventionalRegistrationAttribute : Attribute { }

    /// <summary>Resolves services on first use, the way ABP's base classes reach their helpers.</summary>
    public interface IAbpLazyServiceProvider
    {
        T LazyGetRequiredService<T>() where T : notnull;
        T? LazyGetService<T>();
        IServiceProvider ServiceProvider { get; }
    }

    public class AbpLazyServiceProvider : IAbpLazyServiceProvider
    {
        private readonly Dictionary<Type, object?> _cache = new();

        public AbpLazyServiceProvider(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public IServiceProvider ServiceProvider { get; }

        public T LazyGetRequiredService<T>() where T : notnull
        {
            if (!_cache.TryGetValue(typeof(T), out var service) || service == null)
            {
                service = ServiceProvider.GetRequiredService<T>();
                _cache[typeof(T)] = service;
            }
            return (T)service;
        }

        public T? LazyGetService<T>()
        {
            if (!_cache.TryGetValue(typeof(T), out var service))
            {
                service = ServiceProvider.GetService(typeof(T));
                _cache[typeof(T)] = service;
            }
            return (T?)service;
        }
    }

    /// <summary>Classes that reach their helpers through ABP's lazy service provider.</summary>
    public interface IHasLazyServiceProvider
    {
        IAbpLazyServiceProvider LazyServiceProvider { get; set; }
    }
}

namespace Volo.Abp.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute : Attribute
    {
        public Type[] DependedTypes { get; }

        public DependsOnAttribute(params Type[] dependedTypes)
        {
            DependedTypes = dependedTypes;
        }
    }

    public class ServiceConfigurationContext
    {
        public IServiceCollection Services { get; }
        public IConfiguration Configuration { get; }

        public ServiceConfigurationContext(IServiceCollection services, IConfiguration configuration)
        {
            Services = services;
            Configuration = configuration;
        }
    }

    public class ApplicationInitializationContext
    {
        public IServiceProvider ServiceProvider { get; }
        private readonly IApplicationBuilder? _app;

        public ApplicationInitializationContext(IServiceProvider serviceProvider, IApplicationBuilder? app)
        {
            ServiceProvider = serviceProvider;
            _app = app;
        }

        public IApplicationBuilder GetApplicationBuilder() =>
            _app ?? throw new AbpException("There is no application builder outside a web host.");
    }

    /// <summary>
    /// This stub's module class has only these four lifecycle hooks. ABP's module class also has
    /// OnPreApplicationInitialization, OnPostApplicationInitialization and OnApplicationShutdown,
    /// so no module code in those hooks runs here.
    /// </summary>
    public abstract class AbpModule
    {
        protected internal ServiceConfigurationContext ServiceConfigurationContext { get; internal set; } = null!;

        public virtual void PreConfigureServices(ServiceConfigurationContext context) { }
        public virtual void ConfigureServices(ServiceConfigurationContext context) { }
        public virtual void PostConfigureServices(ServiceConfigurationContext context) { }
        public virtual void OnApplicationInitialization(ApplicationInitializationContext context) { }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
        {
            ServiceConfigurationContext.Services.Configure(configureOptions);
        }
    }

    public class AbpModuleContainer
    {
        public IReadOnlyList<AbpModule> Modules { get; }

        public AbpModuleContainer(IReadOnlyList<AbpModule> modules)
        {
            Modules = modules;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Volo.Abp;
    using Volo.Abp.Castle;
    using Volo.Abp.Modularity;

    public static class AbpApplicationServiceCollectionExtensions
    {
        /// <summary>Loads the module graph of <typeparamref name="TStartupModule"/> and registers its services.</summary>
        public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services, IConfiguration configuration)
            where TStartupModule : AbpModule
        {
            var modules = new List<AbpModule>();
            Visit(typeof(TStartupModule), modules, new HashSet<Type>());

            var context = new ServiceConfigurationContext(services, configuration);
            services.AddSingleton(new AbpModuleContainer(modules));
            services.AddHttpContextAccessor();

            foreach (var module in modules)
            {
                module.ServiceConfigurationContext = context;
                module.PreConfigureServices(context);
            }

            var registered = new HashSet<Assembly>();
            foreach (var module in modules)
            {
                if (registered.Add(module.GetType().Assembly))
                {
                    services.AddAssemblyByConvention(module.GetType().Assembly);
                }
                module.ConfigureServices(context);
            }

            foreach (var module in modules)
            {
                module.PostConfigureServices(context);
            }

            return services;
        }

        private static void Visit(Type moduleType, List<AbpModule> modules, HashSet<Type> visited)
        {
            if (!visited.Add(moduleType))
            {
                return;
            }
            foreach (var dependsOn in moduleType.GetCustomAttributes<DependsOnAttribute>(true))
            {
                foreach (var dependedType in dependsOn.DependedTypes)
                {
                    Visit(dependedType, modules, visited);
                }
            }
            modules.Add((AbpModule)Activator.CreateInstance(moduleType)!);
        }

        public static IServiceCollection AddAssemblyByConvention(this IServiceCollection services, Assembly assembly)
        {
            var types = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition &&
                            !t.IsDefined(typeof(DisableConventionalRegistrationAttribute), false) &&
                            !typeof(Delegate).IsAssignableFrom(t));

            foreach (var type in types)
            {
                var lifetime = GetLifetime(type);
                if (lifetime == null)
                {
                    continue;
                }

                if (AbpProxyFactory.ShouldProxy(type) || typeof(IHasLazyServiceProvider).IsAssignableFrom(type))
                {
                    services.Add(new ServiceDescriptor(type, sp => AbpProxyFactory.Create(type, sp), lifetime.Value));
                }
                else
                {
                    services.Add(new ServiceDescriptor(type, type, lifetime.Value));
                }

                foreach (var serviceType in GetExposedInterfaces(type))
                {
                    services.Add(new ServiceDescriptor(serviceType, sp => sp.GetRequiredService(type), lifetime.Value));
                }
            }

            return services;
        }

        private static ServiceLifetime? GetLifetime(Type type)
        {
            if (typeof(ISingletonDependency).IsAssignableFrom(type)) return ServiceLifetime.Singleton;
            if (typeof(IScopedDependency).IsAssignableFrom(type)) return ServiceLifetime.Scoped;
            if (typeof(ITransientDependency).IsAssignableFrom(type)) return ServiceLifetime.Transient;
            return null;
        }

        /// <summary>
        /// This stub exposes every implemented interface outside the System namespaces. ABP's
        /// default convention exposes only the class itself and the interfaces whose name matches
        /// the class name (for OrderService, IOrderService), unless [ExposeServices] lists others.
        /// </summary>
        private static IEnumerable<Type> GetExposedInterfaces(Type type)
        {
            return type.GetInterfaces().Where(i =>
                i != typeof(ITransientDependency) && i != typeof(ISingletonDependency) &&
                i != typeof(IScopedDependency) && i != typeof(IHasLazyServiceProvider) &&
                i != typeof(IDisposable) && i != typeof(IAsyncDisposable) &&
                !i.IsGenericTypeDefinition &&
                (i.Namespace == null || !i.Namespace.StartsWith("System")));
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    using Volo.Abp.Modularity;

    public static class AbpApplicationBuilderExtensions
    {
        /// <summary>Runs every module's initialization hook, dependencies first.</summary>
        public static void InitializeApplication(this IServiceProvider serviceProvider, IApplicationBuilder? app = null)
        {
            var context = new ApplicationInitializationContext(serviceProvider, app);
            // Only OnApplicationInitialization runs in this stub. ABP also runs every module's
            // pre-initialization hook before it and every module's post-initialization hook after
            // it.
            foreach (var module in serviceProvider.GetRequiredService<AbpModuleContainer>().Modules)
            {
                module.OnApplicationInitialization(context);
            }
        }

        public static void InitializeApplication(this IApplicationBuilder app)
        {
            app.ApplicationServices.InitializeApplication(app);
        }
    }
}
