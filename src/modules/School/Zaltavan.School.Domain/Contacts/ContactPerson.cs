using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.School.Contacts
{
    /// <summary>
    /// A contact person (a parent) of a student, owned by the School module; only what the EC code needs. Rows are put in with SQL.
    /// </summary>
    public class ContactPerson : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual Guid StudentId { get; set; }

        public virtual string Name { get; set; }

        public virtual string? PhoneNumber { get; set; }

        /// <summary>The student's primary contacts are the ones notified.</summary>
        public virtual bool IsPrimary { get; set; }
    }
}
