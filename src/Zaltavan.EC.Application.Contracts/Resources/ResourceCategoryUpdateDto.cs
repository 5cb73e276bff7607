/*
 * Editable category fields; ParentId places the category under another, and DisplayOrder is zero
 * when left unset.
 */
using System;

namespace Zaltavan.EC.Resources;

public class ResourceCategoryUpdateDto
{
    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Alias { get; set; }

    public string? Description { get; set; }

    public Guid? ParentId { get; set; }

    public int DisplayOrder { get; set; }
}
