// Stand-in for ABP's interceptors (Volo.Abp.Castle.Core, Volo.Abp.Authorization, Volo.Abp.Uow):
// a Castle class proxy checks the class's and the method's [Authorize(policy)] (honouring [AllowAnonymous])
// and runs the call in a unit of work when none is active.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Volo.Abp.Castle
{
    public static class AbpProxyFactory
    {
        private static readonly ProxyGenerator Generator = new();

        public static bool ShouldProxy(Type type)
        {
            // A [UnitOfWork] on the class itself, or an IUnitOfWorkEnabled type that is not an
            // ApplicationService, does not make a proxy here, whereas ABP's unit-of-work registrar
            // intercepts both.
            return typeof(ApplicationService).IsAssignableFrom(type) ||
                   type.IsDefined(typeof(AuthorizeAttribute), true) ||
                   type.GetMethods().Any(m => m.IsDefined(typeof(AuthorizeAttribute), true) || m.IsDefined(typeof(UnitOfWorkAttribute), true));
        }

        /// <summary>As ABP intercepts calls through a service's interface, non-virtual methods called that way are intercepted too.</summary>
        private static Type[] ServiceInterfaces(Type type) => type.GetInterfaces()
            .Where(i => typeof(IApplicationService).IsAssignableFrom(i) && i != typeof(IApplicationService)).ToArray();

        public static object Create(Type type, IServiceProvider serviceProvider)
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .First(c => c.GetParameters().All(p => p.HasDefaultValue || serviceProvider.GetService(p.ParameterType) != null));
            var args = constructor.GetParameters()
                .Select(p => serviceProvider.GetService(p.ParameterType) ?? p.DefaultValue)
                .ToArray();

            var instance = ShouldProxy(type)
                ? Generator.CreateClassProxy(type, ServiceInterfaces(type), ProxyGenerationOptions.Default, args, new AbpServiceInterceptor(serviceProvider))
                : constructor.Invoke(args);

            if (instance is IHasLazyServiceProvider hasLazyServiceProvider)
            {
                hasLazyServiceProvider.LazyServiceProvider = new AbpLazyServiceProvider(serviceProvider);
            }
            return instance;
        }
    }

    public class AbpServiceInterceptor : IInterceptor
    {
        private static readonly MethodInfo InterceptGenericMethod =
            typeof(AbpServiceInterceptor).GetMethod(nameof(InterceptWithResultAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;

        private readonly IServiceProvider _serviceProvider;

        public AbpServiceInterceptor(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void Intercept(IInvocation invocation)
        {
            if (!invocation.Method.IsPublic || invocation.Method.DeclaringType == typeof(object))
            {
                invocation.Proceed();
                return;
            }

            var returnType = invocation.Method.ReturnType;
            if (returnType == typeof(Task))
            {
                invocation.ReturnValue = InterceptAsync(invocation, invocation.CaptureProceedInfo());
            }
            else if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                invocation.ReturnValue = InterceptGenericMethod.MakeGenericMethod(returnType.GetGenericArguments()[0])
                    .Invoke(this, new object[] { invocation, invocation.CaptureProceedInfo() });
            }
            else
            {
                // Synchronous methods get the authorization check but no unit of work here,
                // whereas ABP's unit-of-work interceptor also wraps synchronous calls.
                CheckAuthorizationAsync(invocation).GetAwaiter().GetResult();
                invocation.Proceed();
            }
        }

        private async Task InterceptAsync(IInvocation invocation, IInvocationProceedInfo proceedInfo)
        {
            await CheckAuthorizationAsync(invocation);
            await RunInUnitOfWorkAsync(async () =>
            {
                proceedInfo.Invoke();
                await (Task)invocation.ReturnValue!;
                return true;
            });
        }

        private async Task<T> InterceptWithResultAsync<T>(IInvocation invocation, IInvocationProceedInfo proceedInfo)
        {
            await CheckAuthorizationAsync(invocation);
            return await RunInUnitOfWorkAsync(async () =>
            {
                proceedInfo.Invoke();
                return await (Task<T>)invocation.ReturnValue!;
            });
        }

        /// <summary>
        /// The settings of a [UnitOfWork] attribute, such as IsDisabled or IsTransactional, are not
        /// read here, unlike ABP, which skips a disabled unit of work and uses the attribute's
        /// options when it begins one.
        /// </summary>
        private async Task<T> RunInUnitOfWorkAsync<T>(Func<Task<T>> action)
        {
            var unitOfWorkManager = _serviceProvider.GetRequiredService<IUnitOfWorkManager>();
            if (unitOfWorkManager.Current != null)
            {
                return await action();
            }

            using var uow = unitOfWorkManager.Begin();
            var result = await action();
            await uow.CompleteAsync();
            return result;
        }

        private async Task CheckAuthorizationAsync(IInvocation invocation)
        {
            var method = invocation.MethodInvocationTarget ?? invocation.Method;
            var targetType = invocation.TargetType ?? method.DeclaringType!;

            var methodAttributes = Attribute.GetCustomAttributes(method, typeof(AuthorizeAttribute), true).Cast<AuthorizeAttribute>().ToList();
            if (Attribute.IsDefined(method, typeof(AllowAnonymousAttribute), true) ||
                (targetType.IsDefined(typeof(AllowAnonymousAttribute), true) && methodAttributes.Count == 0))
            {
                return;
            }

            var attributes = targetType.GetCustomAttributes<AuthorizeAttribute>(true).Concat(methodAttributes).ToList();
            if (attributes.Count == 0)
            {
                return;
            }

            var authorizationService = _serviceProvider.GetRequiredService<IAbpAuthorizationService>();
            foreach (var attribute in attributes)
            {
                if (!await authorizationService.IsGrantedAsync(attribute.Policy))
                {
                    throw new AbpAuthorizationException(
                        $"Authorization failed! Given policy has not granted: {attribute.Policy ?? "(authenticated user)"}");
                }
            }
        }
    }
}
