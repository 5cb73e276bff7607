/*
 * Stores one resource category per tenant, with its names, description and display order. Through
 * IMultiTenant, ABP filters the rows by TenantId.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Zaltavan.EC.Resources;

/// <summary>A category of resources; categories may be nested through ParentId.</summary>
public class ResourceCategory : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string? Name { get; set; }

    public virtual string? DisplayName { get; set; }

    public virtual string? Alias { get; set; }

    public virtual string? Description { get; set; }

    public virtual int DisplayOrder { get; set; }

    public virtual Guid? ParentId { get; set; }

    public ResourceCategory()
    {
    }

    /// <summary>
    /// Passes the given id to the base entity; the parameterless constructor leaves Id at its
    /// default.
    /// </summary>
    public ResourceCategory(Guid id) : base(id)
    {
    }
}
