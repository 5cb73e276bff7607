// Stand-in for ABP's EF Core integration and unit of work (Volo.Abp.EntityFrameworkCore, Volo.Abp.Uow):
// one DbContext per DI scope, global filters for ISoftDelete (unless IDataFilter disables it) and IMultiTenant
// (the current tenant and the data filter are read on every query), audit fields and soft delete on save, and a
// unit of work that saves the scope's DbContext on completion and then runs its OnCompleted handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class UnitOfWorkAttribute : Attribute
    {
        public bool IsTransactional { get; set; }
    }

    public interface IUnitOfWork : IDisposable
    {
        Guid Id { get; }
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
        Task CompleteAsync(CancellationToken cancellationToken = default);
        void OnCompleted(Func<Task> handler);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork? Current { get; }
        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    }

    /// <summary>Units of one DI scope share the scope's DbContext: completing one saves it.</summary>
    public class UnitOfWorkManager : IUnitOfWorkManager, IScopedDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly Stack<UnitOfWork> _units = new();

        public UnitOfWorkManager(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IUnitOfWork? Current => _units.Count == 0 ? null : _units.Peek();

        /// <summary>
        /// requiresNew and isTransactional are ignored, and every call pushes a new unit whose
        /// completion saves the scope's DbContext; in ABP, Begin inside a current unit without
        /// requiresNew returns a child unit whose completion leaves saving to the outer unit.
        /// </summary>
        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
        {
            var unit = new UnitOfWork(_serviceProvider, u => { if (_units.Count > 0 && _units.Peek() == u) _units.Pop(); });
            _units.Push(unit);
            return unit;
        }

        private class UnitOfWork : IUnitOfWork
        {
            private readonly IServiceProvider _serviceProvider;
            private readonly Action<UnitOfWork> _onDispose;
            private readonly List<Func<Task>> _completedHandlers = new();

            public UnitOfWork(IServiceProvider serviceProvider, Action<UnitOfWork> onDispose)
            {
                _serviceProvider = serviceProvider;
                _onDispose = onDispose;
            }

            public Guid Id { get; } = Guid.NewGuid();

            public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
            {
                foreach (var context in _serviceProvider.GetServices<IAbpEfCoreDbContext>())
                {
                    await context.SaveChangesAsync(cancellationToken);
                }
            }

            /// <summary>
            /// Each call saves and runs the handlers again in this stub; ABP throws when a unit is
            /// completed twice.
            /// </summary>
            public async Task CompleteAsync(CancellationToken cancellationToken = default)
            {
                await SaveChangesAsync(cancellationToken);
                foreach (var handler in _completedHandlers)
                {
                    await handler();
                }
            }

            public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

            /// <summary>
            /// Disposal only pops the unit, so uncompleted changes stay in the scope's DbContext
            /// and a later completion saves them, whereas ABP gives each outer unit its own
            /// DbContext and discards it on disposal.
            /// </summary>
            public void Dispose() => _onDispose(this);
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    public interface IAbpEfCoreDbContext
    {
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public interface IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        Task<TDbContext> GetDbContextAsync();
    }

    public class ScopedDbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        private readonly IServiceProvider _serviceProvider;

        public ScopedDbContextProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public Task<TDbContext> GetDbContextAsync() => Task.FromResult(_serviceProvider.GetRequiredService<TDbContext>());
    }

    public abstract class AbpDbContext<TDbContext> : DbContext, IAbpEfCoreDbContext where TDbContext : DbContext
    {
        private static readonly MethodInfo ConfigureFiltersMethod =
            typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureGlobalFilters), BindingFlags.NonPublic | BindingFlags.Instance)!;

        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
            ChangeTracker.Tracked += (_, e) =>
            {
                if (e.Entry.State == EntityState.Added)
                {
                    SetCreationProperties(e.Entry);
                }
            };
        }

        /// <summary>Set by the container after construction.</summary>
        public IServiceProvider ServiceProvider { get; set; } = null!;

        protected Guid? CurrentTenantId => ServiceProvider?.GetService<ICurrentTenant>()?.Id;

        protected bool IsSoftDeleteFilterEnabled => ServiceProvider?.GetService<IDataFilter>()?.IsEnabled<ISoftDelete>() ?? true;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Ignore<ExtraPropertyDictionary>();

            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                if (entityType.IsOwned() || entityType.ClrType.BaseType != null && modelBuilder.Model.FindEntityType(entityType.ClrType.BaseType) != null)
                {
                    continue;
                }
                ConfigureFiltersMethod.MakeGenericMethod(entityType.ClrType).Invoke(this, new object[] { modelBuilder });
            }
        }

        private void ConfigureGlobalFilters<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            var builder = modelBuilder.Entity<TEntity>();
            if (typeof(IHasExtraProperties).IsAssignableFrom(typeof(TEntity)))
            {
                builder.Property(nameof(IHasExtraProperties.ExtraProperties))
                    .HasConversion(new ValueConverter<ExtraPropertyDictionary, string>(
                        d => JsonConvert.SerializeObject(d),
                        s => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(s) ?? new ExtraPropertyDictionary()),
                        new ValueComparer<ExtraPropertyDictionary>(
                            (a, b) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b),
                            d => JsonConvert.SerializeObject(d).GetHashCode(),
                            d => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(JsonConvert.SerializeObject(d))!));
            }

            Expression<Func<TEntity, bool>>? filter = null;
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                filter = e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, nameof(ISoftDelete.IsDeleted));
            }
            if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
            {
                // This tenant filter is always applied in this stub; ABP also lets IDataFilter
                // disable IMultiTenant, as the soft-delete filter above can be disabled.
                Expression<Func<TEntity, bool>> tenantFilter = e => EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId;
                filter = filter == null ? tenantFilter : Combine(filter, tenantFilter);
            }
            if (filter != null)
            {
                builder.HasQueryFilter(filter);
            }
        }

        private static Expression<Func<T, bool>> Combine<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            var body = Expression.AndAlso(
                new ParameterReplacer(left.Parameters[0], parameter).Visit(left.Body)!,
                new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body)!);
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;
            public ParameterReplacer(ParameterExpression from, ParameterExpression to) { _from = from; _to = to; }
            protected override Expression VisitParameter(ParameterExpression node) => node == _from ? _to : node;
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        private void ApplyAbpConcepts()
        {
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        SetCreationProperties(entry);
                        break;
                    case EntityState.Modified:
                        SetModification(entry.Entity, Now, CurrentUserId);
                        break;
                    case EntityState.Deleted when entry.Entity is ISoftDelete softDelete:
                        entry.State = EntityState.Modified;
                        softDelete.IsDeleted = true;
                        if (entry.Entity is IDeletionAuditedObject deleted)
                        {
                            deleted.DeletionTime = Now;
                            deleted.DeleterId = CurrentUserId;
                        }
                        SetModification(entry.Entity, Now, CurrentUserId);
                        break;
                }
            }
        }

        private DateTime Now => ServiceProvider?.GetService<IClock>()?.Now ?? DateTime.Now;

        private Guid? CurrentUserId => ServiceProvider?.GetService<ICurrentUser>()?.Id;

        /// <summary>Set as soon as an entity is added, as ABP does, so that a new entity's DTO carries them before saving.</summary>
        private void SetCreationProperties(EntityEntry entry)
        {
            if (entry.Entity is IMultiTenant { TenantId: null } && entry.Metadata.FindProperty(nameof(IMultiTenant.TenantId)) is { } tenantProperty)
            {
                entry.Property(tenantProperty.Name).CurrentValue = ServiceProvider?.GetService<ICurrentTenant>()?.Id;
            }
            if (entry.Entity is IHasCreationTime created && created.CreationTime == default)
            {
                created.CreationTime = Now;
            }
            if (entry.Entity is IMayHaveCreator creator && creator.CreatorId == null)
            {
                creator.CreatorId = CurrentUserId;
            }
        }

        private static void SetModification(object entity, DateTime now, Guid? userId)
        {
            if (entity is IModificationAuditedObject modified)
            {
                modified.LastModificationTime = now;
                modified.LastModifierId = userId;
            }
        }
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity, TKey> : IRepository<TEntity, TKey>, IRepositoryWithDbContext, ITransientDependency
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        protected Task<TDbContext> GetDbContextAsync() => _dbContextProvider.GetDbContextAsync();

        protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => (await GetDbSetAsync()).AsQueryable();

        /// <summary>
        /// Switches the whole scoped DbContext to no-tracking, so every repository sharing it reads
        /// untracked until disposal; ABP turns tracking off for that repository instance only.
        /// </summary>
        public IDisposable DisableTracking()
        {
            var changeTracker = _dbContextProvider.GetDbContextAsync().GetAwaiter().GetResult().ChangeTracker;
            var previous = changeTracker.QueryTrackingBehavior;
            changeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            return new Volo.Abp.Security.Claims.DisposeAction(() => changeTracker.QueryTrackingBehavior = previous);
        }

        protected CancellationToken GetCancellationToken(CancellationToken preferredValue = default) => preferredValue;

        /// <summary>
        /// includeDetails is ignored by every method here, so no related data is loaded; ABP
        /// applies the repository's WithDetails includes when it is true.
        /// </summary>
        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public virtual async Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).FirstOrDefaultAsync(e => e.Id!.Equals(id), cancellationToken);
        }

        public virtual async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).Where(predicate).SingleOrDefaultAsync(cancellationToken);
        }

        public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity));
        }

        public virtual async Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).FirstOrDefaultAsync(predicate, cancellationToken);
        }

        public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).ToListAsync(cancellationToken);
        }

        public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken);
        }

        public virtual async Task<long> GetCountAsync(CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync()).LongCountAsync(cancellationToken);
        }

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            if (entity is Entity<Guid> guidEntity && guidEntity.Id == Guid.Empty)
            {
                // Empty Guid ids get Guid.NewGuid here; ABP draws them from IGuidGenerator, which
                // is sequential by default.
                guidEntity.SetId(Guid.NewGuid());
            }
            await dbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                await InsertAsync(entity, false, cancellationToken);
            }
            await SaveIfAsync(await GetDbContextAsync(), autoSave, cancellationToken);
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            if (dbContext.Entry(entity).State == EntityState.Detached)
            {
                dbContext.Update(entity);
            }
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                await UpdateAsync(entity, false, cancellationToken);
            }
            await SaveIfAsync(await GetDbContextAsync(), autoSave, cancellationToken);
        }

        public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Set<TEntity>().Remove(entity);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities.ToList())
            {
                await DeleteAsync(entity, false, cancellationToken);
            }
            await SaveIfAsync(await GetDbContextAsync(), autoSave, cancellationToken);
        }

        public virtual async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await DeleteManyAsync(await (await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken), autoSave, cancellationToken);
        }

        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, cancellationToken: cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var idList = ids.ToList();
            await DeleteAsync(e => idList.Contains(e.Id), autoSave, cancellationToken);
        }

        private static async Task SaveIfAsync(DbContext dbContext, bool autoSave, CancellationToken cancellationToken)
        {
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Volo.Abp.Domain.Repositories.EntityFrameworkCore;

    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the DbContext (one per scope) and a default repository for every entity it maps
        /// that has no custom repository registered.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> optionsAction)
            where TDbContext : AbpDbContext<TDbContext>
        {
            services.AddDbContext<TDbContext>(optionsAction);
            services.Replace(ServiceDescriptor.Scoped<TDbContext>(sp =>
            {
                var context = ActivatorUtilities.CreateInstance<TDbContext>(sp);
                context.ServiceProvider = sp;
                return context;
            }));
            services.AddScoped<IAbpEfCoreDbContext>(sp => sp.GetRequiredService<TDbContext>());
            services.AddTransient<IDbContextProvider<TDbContext>, ScopedDbContextProvider<TDbContext>>();

            var entityTypes = typeof(TDbContext).GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GetGenericArguments()[0]);
            // Every mapped entity with an IEntity<TKey> key gets default repositories in this
            // stub; ABP registers them only when AddDefaultRepositories is called, and then only
            // for aggregate roots unless told to include all entities.
            foreach (var entityType in entityTypes)
            {
                var keyType = entityType.GetInterfaces()
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>))?.GetGenericArguments()[0];
                if (keyType == null)
                {
                    continue;
                }
                var implementation = typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType);
                services.TryAddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType), implementation);
                services.TryAddTransient(typeof(IRepository<>).MakeGenericType(entityType), implementation);
                services.TryAddTransient(typeof(IReadOnlyRepository<>).MakeGenericType(entityType), implementation);
            }
            return services;
        }
    }
}
