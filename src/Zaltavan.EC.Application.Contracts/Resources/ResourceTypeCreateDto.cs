/*
 * Input for a new resource type; IsMustBeSubscribed and DisplayOrder default to false and zero
 * when omitted.
 */
namespace Zaltavan.EC.Resources;

public class ResourceTypeCreateDto
{
    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Alias { get; set; }

    public string? Description { get; set; }

    public bool IsMustBeSubscribed { get; set; }

    public int DisplayOrder { get; set; }
}
