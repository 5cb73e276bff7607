using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Resources;

/// <summary>A unit in which a resource is counted (e.g. lesson, hour), shown in notices beside counts.</summary>
public class MeasureUnit : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string? Name { get; set; }

    public virtual string? DisplayName { get; set; }

    public virtual string? Alias { get; set; }

    public virtual string? Description { get; set; }

    public virtual int DisplayOrder { get; set; }

    public MeasureUnit()
    {
    }

    public MeasureUnit(Guid id) : base(id)
    {
    }
}
