/*
 * Default measure unit sort: by DisplayOrder, then by Name. The prefix goes before both, as in
 * "MeasureUnit.DisplayOrder asc, MeasureUnit.Name asc".
 */
namespace Zaltavan.EC.Resources;

public static class MeasureUnitConsts
{
    private const string DefaultSorting = "{0}DisplayOrder asc, {0}Name asc";

    public static string GetDefaultSorting(bool withEntityName)
    {
        return string.Format(DefaultSorting, withEntityName ? "MeasureUnit." : string.Empty);
    }
}
