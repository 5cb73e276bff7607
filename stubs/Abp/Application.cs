// Stand-in for ABP's application layer (Volo.Abp.Ddd.Application, Volo.Abp.ObjectMapping,
// Volo.Abp.AutoMapper): ApplicationService with the members this program uses, the DTO bases, and the
// object mapper over AutoMapper.
using System;
using System.Collections.Generic;
using System.Reflection;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService { }

    public abstract class ApplicationService : IApplicationService, ITransientDependency, IHasLazyServiceProvider
    {
        private IStringLocalizer? _localizer;

        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null!;

        protected Type? LocalizationResource { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected IAbpAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAbpAuthorizationService>();
        protected IUnitOfWork? CurrentUnitOfWork => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>().Current;
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;

        protected IStringLocalizer L => _localizer ??= LazyServiceProvider.LazyGetRequiredService<IAbpStringLocalizerFactory>()
            .Create(LocalizationResource ?? LazyServiceProvider.LazyGetRequiredService<IOptions<AbpLocalizationOptions>>().Value.DefaultResourceType!);
    }
}

namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto<TKey> { TKey Id { get; set; } }

    [Serializable]
    public class EntityDto<TKey> : IEntityDto<TKey>
    {
        public TKey Id { get; set; } = default!;
    }

    [Serializable]
    public class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
    {
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
    }

    [Serializable]
    public class AuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>
    {
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
    }

    [Serializable]
    public class FullAuditedEntityDto<TKey> : AuditedEntityDto<TKey>
    {
        public bool IsDeleted { get; set; }
        public Guid? DeleterId { get; set; }
        public DateTime? DeletionTime { get; set; }
    }

    [Serializable]
    public class ExtensibleEntityDto<TKey> : EntityDto<TKey>
    {
        public Volo.Abp.Data.ExtraPropertyDictionary ExtraProperties { get; set; } = new();
    }

    [Serializable]
    public class LimitedResultRequestDto
    {
        public static int DefaultMaxResultCount { get; set; } = 10;
        public static int MaxMaxResultCount { get; set; } = 1000;
        /// <summary>
        /// Unlike ABP, which fails validation for a MaxResultCount below 1 or above
        /// MaxMaxResultCount, this stub checks neither, so any value goes straight to the query's
        /// paging.
        /// </summary>
        public virtual int MaxResultCount { get; set; } = DefaultMaxResultCount;
    }

    [Serializable]
    public class PagedResultRequestDto : LimitedResultRequestDto
    {
        public virtual int SkipCount { get; set; }
    }

    [Serializable]
    public class PagedAndSortedResultRequestDto : PagedResultRequestDto
    {
        public virtual string? Sorting { get; set; }
    }

    [Serializable]
    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; } = new List<T>();

        public ListResultDto() { }
        public ListResultDto(IReadOnlyList<T> items) { Items = items; }
    }

    [Serializable]
    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }

        public PagedResultDto() { }
        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Assembly> Assemblies { get; } = new();

        /// <summary>
        /// The validate argument is ignored here. In ABP, true has the assembly's mapping profiles
        /// checked for unmapped members, which this stub never does.
        /// </summary>
        public void AddMaps<TModule>(bool validate = false)
        {
            if (!Assemblies.Contains(typeof(TModule).Assembly))
            {
                Assemblies.Add(typeof(TModule).Assembly);
            }
        }
    }

    public class AutoMapperObjectMapper : IObjectMapper, ISingletonDependency
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options)
        {
            _mapper = new MapperConfiguration(cfg => cfg.AddMaps(options.Value.Assemblies)).CreateMapper();
        }

        /// <summary>
        /// Goes straight to AutoMapper. ABP's mapper returns default for a null source and first
        /// uses a registered IObjectMapper&lt;TSource, TDestination&gt; when one exists; this stub
        /// does neither.
        /// </summary>
        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => _mapper.Map(source, destination);
    }
}
