using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Saas.Tenants;
using Zaltavan.EC.Resources;

namespace Zaltavan.EC.EntityFrameworkCore
{
    public class ECDbContext : AbpDbContext<ECDbContext>
    {
        public DbSet<IdentityUser> Users { get; set; } = null!;
        public DbSet<Tenant> Tenants { get; set; } = null!;
        public DbSet<MeasureUnit> MeasureUnits { get; set; } = null!;
        public DbSet<ResourceType> ResourceTypes { get; set; } = null!;
        public DbSet<ResourceCategory> ResourceCategories { get; set; } = null!;
        public DbSet<Resource> Resources { get; set; } = null!;

        public ECDbContext(DbContextOptions<ECDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            builder.Entity<IdentityUser>().ToTable("AbpUsers");
            builder.Entity<Tenant>().ToTable("SaasTenants");
            builder.Entity<MeasureUnit>().ToTable("AppMeasureUnits");
            builder.Entity<ResourceType>().ToTable("AppResourceTypes");
            builder.Entity<ResourceCategory>().ToTable("AppResourceCategories");
            builder.Entity<Resource>().ToTable("AppResources");

            base.OnModelCreating(builder);
        }
    }
}
