using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.School.Students
{
    /// <summary>
    /// A student (owned by the School module; only what the EC code needs), linked to a user. Rows are put in with SQL.
    /// </summary>
    public class Student : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual string Name { get; set; }

        public virtual string? FullName { get; set; }

        public virtual string? SerialNumber { get; set; }

        public virtual string? PhoneNumber { get; set; }

        public virtual bool IsActive { get; set; } = true;

        public virtual Guid? AppUserId { get; set; }

        public virtual Guid? GradeId { get; set; }

        /// <summary>The (local) day the student leaves the school.</summary>
        public virtual DateTime? CheckOutDate { get; set; }
    }
}
