/*
 * Registers ECDbContext on SQLite with the "Default" connection string and, at application start,
 * creates the database and its tables from the model if the database does not exist yet.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Zaltavan.EC.EntityFrameworkCore
{
    [DependsOn(typeof(ECDomainModule))]
    public class ECEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var connectionString = context.Configuration.GetConnectionString("Default");
            context.Services.AddAbpDbContext<ECDbContext>((_, options) => options.UseSqlite(connectionString));
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            // A scope is opened because the context is registered as scoped; it is disposed
            // together with the scope.
            using var scope = context.ServiceProvider.CreateScope();
            // EnsureCreated leaves an existing database as it is and only builds one when none
            // exists.
            scope.ServiceProvider.GetRequiredService<ECDbContext>().Database.EnsureCreated();
        }
    }
}
