using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.School.Staffs
{
    /// <summary>
    /// A school staff member (owned by the School module; only what the EC code needs). Rows are put in with SQL.
    /// </summary>
    public class Staff : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; set; }

        public virtual string Name { get; set; }

        public virtual string? PhoneNumber { get; set; }

        public virtual bool IsActive { get; set; }

        public Staff()
        {
        }

        public Staff(Guid id, string name, string? phoneNumber = null, bool isActive = true)
            : base(id)
        {
            Name = name;
            PhoneNumber = phoneNumber;
            IsActive = isActive;
        }
    }
}
