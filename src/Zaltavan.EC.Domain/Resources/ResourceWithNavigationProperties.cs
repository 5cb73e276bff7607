/*
 * Pairs a resource with its type, both starting as null!, and its optional category and measure
 * unit.
 */
namespace Zaltavan.EC.Resources;

public class ResourceWithNavigationProperties
{
    public Resource Resource { get; set; } = null!;

    public ResourceType ResourceType { get; set; } = null!;

    public ResourceCategory? ResourceCategory { get; set; }

    public MeasureUnit? MeasureUnit { get; set; }
}
