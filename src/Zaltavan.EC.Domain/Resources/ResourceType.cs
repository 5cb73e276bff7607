using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Resources;

/// <summary>A kind of resource; users may be required to subscribe to one resource of each type that is marked so.</summary>
public class ResourceType : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string? Name { get; set; }

    public virtual string? DisplayName { get; set; }

    public virtual string? Alias { get; set; }

    public virtual string? Description { get; set; }

    public virtual bool IsMustBeSubscribed { get; set; }

    public virtual int DisplayOrder { get; set; }

    public ResourceType()
    {
    }

    public ResourceType(Guid id) : base(id)
    {
    }
}
