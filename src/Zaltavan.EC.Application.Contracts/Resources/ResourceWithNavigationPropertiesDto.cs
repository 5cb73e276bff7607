/*
 * A resource with its type, declared non-nullable, and its category and measure unit, nullable
 * since a resource may lack them.
 */
using Zaltavan.EC.Resources.MeasureUnits;

namespace Zaltavan.EC.Resources;

public class ResourceWithNavigationPropertiesDto
{
    public ResourceDto Resource { get; set; } = null!;

    public ResourceTypeDto ResourceType { get; set; } = null!;

    public ResourceCategoryDto? ResourceCategory { get; set; }

    public MeasureUnitDto? MeasureUnit { get; set; }
}
