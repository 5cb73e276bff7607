/*
 * Default resource type sort: by DisplayOrder, then by Name. With the prefix it reads
 * "ResourceType.DisplayOrder asc, ResourceType.Name asc".
 */
namespace Zaltavan.EC.Resources;

public static class ResourceTypeConsts
{
    private const string DefaultSorting = "{0}DisplayOrder asc, {0}Name asc";

    public static string GetDefaultSorting(bool withEntityName)
    {
        return string.Format(DefaultSorting, withEntityName ? "ResourceType." : string.Empty);
    }
}
