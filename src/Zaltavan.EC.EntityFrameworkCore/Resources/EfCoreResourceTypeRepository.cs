/*
 * Serves filtered, sorted and paged queries over resource types through the EF Core context.
 * GetListAsync and GetCountAsync share ApplyFilter, so a count taken with the list's criteria
 * reports the total number of matches before paging. A criterion left null or blank is skipped,
 * and the rest are combined with AND.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Zaltavan.EC.EntityFrameworkCore;

namespace Zaltavan.EC.Resources;

/// <summary>
/// Adds criteria-based list and count queries, with no joins, to the ABP repository for
/// ResourceType keyed by Guid.
/// </summary>
public class EfCoreResourceTypeRepository : EfCoreRepository<ECDbContext, ResourceType, Guid>, IResourceTypeRepository
{
    public EfCoreResourceTypeRepository(IDbContextProvider<ECDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<List<ResourceType>> GetListAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        string? description,
        bool? isMustBeSubscribed,
        int? displayOrderMin,
        int? displayOrderMax,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Filtering comes before sorting and paging, so paging counts only matching rows.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, alias, description, isMustBeSubscribed, displayOrderMin, displayOrderMax);
        // A blank sorting string uses ResourceTypeConsts' default with false, since sorting is on
        // ResourceType members. Any other string is parsed by System.Linq.Dynamic.Core.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? ResourceTypeConsts.GetDefaultSorting(false) : sorting);
        // With skipCount 0 and maxResultCount int.MaxValue every match is returned. skipCount 10
        // with maxResultCount 5 returns positions 11 to 15.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    public virtual async Task<long> GetCountAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        string? description,
        bool? isMustBeSubscribed,
        int? displayOrderMin,
        int? displayOrderMax,
        CancellationToken cancellationToken = default)
    {
        // Uses the same filter as GetListAsync and counts in the database without any ordering.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, alias, description, isMustBeSubscribed, displayOrderMin, displayOrderMax);
        return await query.LongCountAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// isMustBeSubscribed is compared by equality, so false selects types whose flag is false. Only
    /// null leaves that criterion out.
    /// </summary>
    protected virtual IQueryable<ResourceType> ApplyFilter(
        IQueryable<ResourceType> query,
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        string? description,
        bool? isMustBeSubscribed,
        int? displayOrderMin,
        int? displayOrderMax)
    {
        // filterText passes when Name, DisplayName, Alias or Description contains it, and each
        // separate text argument adds its own contains test. The DisplayOrder bounds are
        // inclusive, so displayOrderMin 3 with displayOrderMax 5 keeps 3, 4 and 5.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e =>
                (e.Name != null && e.Name.Contains(filterText!)) ||
                (e.DisplayName != null && e.DisplayName.Contains(filterText!)) ||
                (e.Alias != null && e.Alias.Contains(filterText!)) ||
                (e.Description != null && e.Description.Contains(filterText!)))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name != null && e.Name.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(displayName), e => e.DisplayName != null && e.DisplayName.Contains(displayName!))
            .WhereIf(!string.IsNullOrWhiteSpace(alias), e => e.Alias != null && e.Alias.Contains(alias!))
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Description != null && e.Description.Contains(description!))
            .WhereIf(isMustBeSubscribed.HasValue, e => e.IsMustBeSubscribed == isMustBeSubscribed!.Value)
            .WhereIf(displayOrderMin.HasValue, e => e.DisplayOrder >= displayOrderMin!.Value)
            .WhereIf(displayOrderMax.HasValue, e => e.DisplayOrder <= displayOrderMax!.Value);
    }
}
