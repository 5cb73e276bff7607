/*
 * Starts a full copy of the program for each test instance. Each copy gets its own shared-cache
 * in-memory SQLite database and a configuration built from an in-memory dictionary that tests can
 * add to. The ABP application is built from ECTestModule, and tests resolve services from one
 * current DI scope, which NewScope replaces. Login writes permission grants into that live
 * configuration and switches the current principal. AddUser and Seed save rows through short-lived
 * scopes of their own, so later scopes read them from the database.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.Identity;
using Volo.Abp.Security.Claims;
using Zaltavan.EC.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Zaltavan.EC.Tests
{
    /// <summary>The program's modules; the Quartz scheduler stays stopped, so that tests run the workers and jobs themselves.</summary>
    [DependsOn(typeof(ECApplicationModule), typeof(ECEntityFrameworkCoreModule), typeof(AbpBackgroundWorkersQuartzModule))]
    public class ECTestModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // With this option off, ABP does not start the registered background workers when the
            // application initialises.
            Configure<AbpBackgroundWorkerOptions>(options => options.IsEnabled = false);
        }
    }

    /// <summary>
    /// The program's modules on an in-memory SQLite database (kept alive by one open connection),
    /// with users signed in as a test principal and permission grants from configuration.
    /// </summary>
    public abstract class ECTestBase : IDisposable
    {
        /// <summary>
        /// Fixed ids make the tenant in seeded rows, sign-in claims and job arguments agree, and
        /// the second id gives tests another tenant.
        /// </summary>
        protected static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
        protected static readonly Guid OtherTenantId = Guid.Parse("22222222-2222-2222-2222-222222222222");

        /// <summary>
        /// This connection is opened before the application starts and disposed last, so the
        /// database exists for every DbContext the program opens.
        /// </summary>
        private readonly SqliteConnection _keepAlive;
        protected readonly ServiceProvider RootServices;
        protected IServiceProvider Services => _scope.ServiceProvider;
        private IServiceScope _scope;
        private IDisposable? _principal;

        protected ECTestBase(Dictionary<string, string?>? settings = null)
        {
            // A new GUID in N format (32 hex digits, no dashes) names a separate database for each
            // test instance. The cache=shared part lets every connection with this string reach
            // that same database.
            var connectionString = $"Data Source=file:ec{Guid.NewGuid():N}?mode=memory&cache=shared";
            _keepAlive = new SqliteConnection(connectionString);
            _keepAlive.Open();

            var values = new Dictionary<string, string?> { ["ConnectionStrings:Default"] = connectionString };
            // Caller settings are copied after the connection string, so a key of the same name
            // replaces it. A null dictionary adds nothing.
            foreach (var (key, value) in settings ?? new())
            {
                values[key] = value;
            }
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddApplication<ECTestModule>(configuration);
            RootServices = services.BuildServiceProvider();
            // This runs the modules' initialisation, which needs the built provider, so it has to
            // come after BuildServiceProvider.
            RootServices.InitializeApplication();
            _scope = RootServices.CreateScope();
        }

        /// <summary>
        /// After this, Get returns new scoped services, such as a fresh DbContext that tracks
        /// nothing loaded before.
        /// </summary>
        protected void NewScope()
        {
            _scope.Dispose();
            _scope = RootServices.CreateScope();
        }

        protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

        /// <summary>Adds a user with the given grants and signs it in (synchronous, so that it holds for the caller).</summary>
        protected IdentityUser Login(string userName, Guid? tenantId, params string[] grants)
        {
            var user = AddUser(userName, tenantId);
            var configuration = (IConfigurationRoot)RootServices.GetRequiredService<IConfiguration>();
            // Each grant is stored under its index. For example, Login("admin", t, "A", "B") sets
            // PermissionGrants:admin:0 = A and PermissionGrants:admin:1 = B in the live
            // configuration.
            for (var i = 0; i < grants.Length; i++)
            {
                configuration[$"PermissionGrants:{userName}:{i}"] = grants[i];
            }
            // Only one principal change is held at a time. Disposing the previous handle first
            // restores the principal that was active before it.
            _principal?.Dispose();
            var claims = new List<Claim>
            {
                new(AbpClaimTypes.UserId, user.Id.ToString()),
                new(AbpClaimTypes.UserName, userName)
            };
            // A null tenant leaves out the tenant claim, which signs in a host user.
            if (tenantId.HasValue)
            {
                claims.Add(new Claim(AbpClaimTypes.TenantId, tenantId.Value.ToString()));
            }
            _principal = RootServices.GetRequiredService<ICurrentPrincipalAccessor>()
                .Change(new ClaimsPrincipal(new ClaimsIdentity(claims, "Test")));
            return user;
        }

        protected IdentityUser AddUser(string userName, Guid? tenantId, string? name = null, string? surname = null)
        {
            // The user is saved in a scope of its own, disposed on return, so it is not left
            // tracked in the test's scope.
            using var scope = RootServices.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ECDbContext>();
            var user = new IdentityUser(Guid.NewGuid(), userName, $"{userName}@example.com", tenantId) { Name = name, Surname = surname };
            db.Users.Add(user);
            db.SaveChanges();
            return user;
        }

        /// <summary>Puts rows straight into the database, as other modules and earlier steps would have.</summary>
        protected T Seed<T>(T entity) where T : class
        {
            // Add picks the table from the entity's runtime type. The entity is returned so that
            // callers can read its Id.
            using var scope = RootServices.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ECDbContext>();
            db.Add(entity);
            db.SaveChanges();
            return entity;
        }

        /// <summary>
        /// Disposal runs in reverse order of creation. The connection goes last so that the
        /// database outlives every scope that used it.
        /// </summary>
        public void Dispose()
        {
            _principal?.Dispose();
            _scope.Dispose();
            RootServices.Dispose();
            _keepAlive.Dispose();
        }
    }
}
