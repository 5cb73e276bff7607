/*
 * Maps the program's own entities into one EF Core context together with the users, tenants,
 * school, fee and payment entities of other modules, each on an explicitly named table, so this
 * program's repositories can join across all of them in a single query. Only Payment gets a
 * relationship configured here; every other entity keeps the mapping EF Core and ABP derive by
 * convention.
 */
using EasyAbp.PaymentService.Payments;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Saas.Tenants;
using Zaltavan.FM.Charges;
using Zaltavan.FM.Payments;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Subscriptions;
using Zaltavan.School.Grades;
using Zaltavan.School.Contacts;
using Zaltavan.School.Staffs;
using Zaltavan.School.Students;
using Zaltavan.Schools;

namespace Zaltavan.EC.EntityFrameworkCore
{
    public class ECDbContext : AbpDbContext<ECDbContext>
    {
        /// <summary>
        /// EF Core assigns each set when the context is constructed; the null! initializer only
        /// quiets nullable warnings.
        /// </summary>
        public DbSet<IdentityUser> Users { get; set; } = null!;
        public DbSet<Tenant> Tenants { get; set; } = null!;
        public DbSet<MeasureUnit> MeasureUnits { get; set; } = null!;
        public DbSet<ResourceType> ResourceTypes { get; set; } = null!;
        public DbSet<ResourceCategory> ResourceCategories { get; set; } = null!;
        public DbSet<Resource> Resources { get; set; } = null!;
        public DbSet<Subscription> Subscriptions { get; set; } = null!;
        public DbSet<SubscriptionChange> SubscriptionChanges { get; set; } = null!;
        public DbSet<SubscriptionPayment> SubscriptionPayments { get; set; } = null!;
        public DbSet<SubscriptionItem> SubscriptionItems { get; set; } = null!;
        public DbSet<SubscriptionItemChange> SubscriptionItemChanges { get; set; } = null!;
        public DbSet<SubscriptionItemObserver> SubscriptionItemObservers { get; set; } = null!;
        public DbSet<Staff> Staffs { get; set; } = null!;
        public DbSet<Student> Students { get; set; } = null!;
        public DbSet<Grade> Grades { get; set; } = null!;
        public DbSet<ContactPerson> ContactPersons { get; set; } = null!;
        public DbSet<ChargeItem> ChargeItems { get; set; } = null!;
        public DbSet<PaymentMethod> PaymentMethods { get; set; } = null!;
        public DbSet<Payment> Payments { get; set; } = null!;

        /// <summary>
        /// The options come from the AddAbpDbContext registration in ECEntityFrameworkCoreModule,
        /// which selects SQLite.
        /// </summary>
        public ECDbContext(DbContextOptions<ECDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Table names are set explicitly rather than taken from the DbSet property names;
            // without this, IdentityUser would map to a table named after Users instead of
            // AbpUsers.
            builder.Entity<IdentityUser>().ToTable("AbpUsers");
            builder.Entity<Tenant>().ToTable("SaasTenants");
            builder.Entity<MeasureUnit>().ToTable("AppMeasureUnits");
            builder.Entity<ResourceType>().ToTable("AppResourceTypes");
            builder.Entity<ResourceCategory>().ToTable("AppResourceCategories");
            builder.Entity<Resource>().ToTable("AppResources");
            builder.Entity<Subscription>().ToTable("AppSubscriptions");
            builder.Entity<SubscriptionChange>().ToTable("AppSubscriptionChanges");
            builder.Entity<SubscriptionPayment>().ToTable("AppSubscriptionPayments");
            builder.Entity<SubscriptionItem>().ToTable("AppSubscriptionItems");
            builder.Entity<SubscriptionItemChange>().ToTable("AppSubscriptionItemChanges");
            builder.Entity<SubscriptionItemObserver>().ToTable("AppSubscriptionItemObservers");
            // The school tables take their prefix from SchoolDbProperties, so they follow that
            // module's prefix setting; the other table names are fixed strings.
            builder.Entity<Staff>().ToTable(SchoolDbProperties.DbTablePrefix + "Staffs");
            builder.Entity<Student>().ToTable(SchoolDbProperties.DbTablePrefix + "Students");
            builder.Entity<Grade>().ToTable(SchoolDbProperties.DbTablePrefix + "Grades");
            builder.Entity<ContactPerson>().ToTable(SchoolDbProperties.DbTablePrefix + "ContactPersons");
            builder.Entity<ChargeItem>().ToTable("FMChargeItems");
            builder.Entity<PaymentMethod>().ToTable("FMPaymentMethods");
            builder.Entity<Payment>(b =>
            {
                b.ToTable("EasyAbpPaymentServicePayments");
                // Each payment has many items, linked by a PaymentId foreign key; WithOne() with
                // no argument means PaymentItem has no navigation back to its payment.
                b.HasMany(x => x.PaymentItems).WithOne().HasForeignKey("PaymentId");
                // AutoInclude loads PaymentItems with every Payment query, including
                // EfCorePaymentRepository's lookup, without an explicit Include.
                b.Navigation(x => x.PaymentItems).AutoInclude();
            });
            // PaymentItem has no DbSet of its own; this line only names its table, and its rows
            // are reached through Payment.PaymentItems.
            builder.Entity<PaymentItem>().ToTable("EasyAbpPaymentServicePaymentItems");

            // Runs after the mappings above, so ABP's base model configuration sees every entity
            // type registered here.
            base.OnModelCreating(builder);
        }
    }
}
