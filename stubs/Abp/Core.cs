// Stand-in for ABP's core (Volo.Abp, Volo.Abp.Core): exceptions, remote-service attribute, LINQ helpers,
// collection helpers, clock, GUIDs, threading and multi-tenancy markers, data filters; Volo.Abp.Validation.StringValues (imported only).
// Written from this program's calls only.
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp
{
    public class AbpException : Exception
    {
        public AbpException(string? message = null, Exception? innerException = null) : base(message, innerException) { }
    }

    public class UserFriendlyException : AbpException
    {
        public string? Code { get; }
        public string? Details { get; }
        public LogLevel LogLevel { get; }

        public UserFriendlyException(string message, string? code = null, string? details = null,
            Exception? innerException = null, LogLevel logLevel = LogLevel.Warning)
            : base(message, innerException)
        {
            Code = code;
            Details = details;
            LogLevel = logLevel;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method)]
    public class RemoteServiceAttribute : Attribute
    {
        public bool IsEnabled { get; set; }

        public RemoteServiceAttribute(bool isEnabled = true)
        {
            IsEnabled = isEnabled;
        }
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException
    {
        public AbpAuthorizationException(string? message = null) : base(message ?? "The current user is not allowed to do this.") { }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public class EntityNotFoundException : AbpException
    {
        public Type? EntityType { get; }
        public object? Id { get; }

        public EntityNotFoundException(Type entityType, object? id = null)
            : base(id == null
                ? $"There is no such an entity given given id. Entity type: {entityType.FullName}"
                : $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        {
            EntityType = entityType;
            Id = id;
        }
    }
}

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string? str) => string.IsNullOrWhiteSpace(str);
        public static bool IsNullOrEmpty(this string? str) => string.IsNullOrEmpty(str);
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
        {
            return condition ? query.Where(predicate) : query;
        }

        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, int skipCount, int maxResultCount)
        {
            return query.Skip(skipCount).Take(maxResultCount);
        }
    }
}

namespace System.Collections.Generic
{
    using System.Linq;

    public static class AbpEnumerableExtensions
    {
        public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
        {
            return condition ? source.Where(predicate) : source;
        }
    }

    public static class AbpCollectionExtensions
    {
        public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
        {
            if (source.Contains(item)) return false;
            source.Add(item);
            return true;
        }
    }
}

namespace Volo.Abp.Validation.StringValues
{
    /// <summary>Only the namespace is imported (by the item SMS sender).</summary>
    public interface IStringValueType { }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
        DateTimeKind Kind { get; }
        bool SupportsMultipleTimezone { get; }
        DateTime Normalize(DateTime dateTime);
    }

    public class Clock : IClock, ISingletonDependency
    {
        public virtual DateTime Now => DateTime.Now;
        public virtual DateTimeKind Kind => DateTimeKind.Unspecified;
        public virtual bool SupportsMultipleTimezone => false;
        public virtual DateTime Normalize(DateTime dateTime) => dateTime;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        /// <summary>
        /// Gives random GUIDs, as ABP's SimpleGuidGenerator does; ABP's default IGuidGenerator,
        /// SequentialGuidGenerator, gives sequential ones instead.
        /// </summary>
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Threading
{
    public static class AsyncHelper
    {
        /// <summary>
        /// Blocks the calling thread on the task directly in this stub; ABP runs the task inside
        /// Nito.AsyncEx's AsyncContext.Run instead.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> func) => func().GetAwaiter().GetResult();
        public static void RunSync(Func<Task> action) => action().GetAwaiter().GetResult();
    }
}

namespace Volo.Abp.Data
{
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Threading;
    using Volo.Abp.Security.Claims;

    public interface IDataFilter
    {
        IDisposable Disable<TFilter>() where TFilter : class;
        bool IsEnabled<TFilter>() where TFilter : class;
    }

    /// <summary>Filters are on unless disabled; a Disable holds for the calls made inside it, until it is disposed.</summary>
    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private readonly AsyncLocal<ImmutableHashSet<Type>?> _disabled = new();

        public IDisposable Disable<TFilter>() where TFilter : class
        {
            var parent = _disabled.Value;
            _disabled.Value = (parent ?? ImmutableHashSet<Type>.Empty).Add(typeof(TFilter));
            return new DisposeAction(() => _disabled.Value = parent);
        }

        /// <summary>
        /// Every filter starts enabled in this stub; ABP also reads default states from
        /// AbpDataFilterOptions, where a filter can be set to start disabled.
        /// </summary>
        public bool IsEnabled<TFilter>() where TFilter : class => _disabled.Value?.Contains(typeof(TFilter)) != true;
    }

    public class ExtraPropertyDictionary : Dictionary<string, object?>
    {
    }

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static bool HasProperty(this IHasExtraProperties source, string name) => source.ExtraProperties.ContainsKey(name);

        public static TProperty? GetProperty<TProperty>(this IHasExtraProperties source, string name, TProperty? defaultValue = default)
        {
            if (!source.ExtraProperties.TryGetValue(name, out var value) || value == null)
            {
                return defaultValue;
            }
            if (value is TProperty typed)
            {
                return typed;
            }
            var type = Nullable.GetUnderlyingType(typeof(TProperty)) ?? typeof(TProperty);
            if (type == typeof(Guid))
            {
                return (TProperty)(object)Guid.Parse(value.ToString()!);
            }
            if (type.IsEnum)
            {
                return (TProperty)Enum.Parse(type, value.ToString()!);
            }
            return (TProperty)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static TSource SetProperty<TSource>(this TSource source, string name, object? value)
            where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }
    }
}
