/*
 * Editable measure unit fields; DisplayOrder is non-nullable, so omitting it gives zero.
 */
namespace Zaltavan.EC.Resources.MeasureUnits;

public class MeasureUnitUpdateDto
{
    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Alias { get; set; }

    public string? Description { get; set; }

    public int DisplayOrder { get; set; }
}
