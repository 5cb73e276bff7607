using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.School.Grades
{
    /// <summary>
    /// A school year of a tenant (owned by the School module; only what the EC code needs), from its begin day to its
    /// end day (local days, both included). Rows are put in with SQL.
    /// </summary>
    public class Grade : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual string Name { get; set; }

        public virtual DateTime BeginDate { get; set; }

        public virtual DateTime EndDate { get; set; }
    }
}
