/*
 * Paged, sorted measure unit query with a free-text filter, per-field text filters and an optional
 * display order range.
 */
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Resources.MeasureUnits;

public class GetMeasureUnitsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }

    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Alias { get; set; }

    public string? Description { get; set; }

    public int? DisplayOrderMin { get; set; }

    public int? DisplayOrderMax { get; set; }
}
