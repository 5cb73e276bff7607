/*
 * Read model of a resource type, with a nullable TenantId for multi-tenancy and the audit fields
 * inherited from FullAuditedEntityDto.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Resources;

public class ResourceTypeDto : FullAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }

    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Alias { get; set; }

    public string? Description { get; set; }

    public bool IsMustBeSubscribed { get; set; }

    public int DisplayOrder { get; set; }
}
