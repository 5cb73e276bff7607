/*
 * Serves filtered, sorted and paged queries over resource categories through the EF Core context.
 * GetListAsync and GetCountAsync both pass their criteria through ApplyFilter, so a count taken
 * with a list's arguments reports the total number of matches before paging. A criterion left null
 * or blank is skipped, and the remaining ones are combined with AND.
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
/// Adds criteria-based list and count queries to the standard ABP repository for ResourceCategory
/// keyed by Guid.
/// </summary>
public class EfCoreResourceCategoryRepository : EfCoreRepository<ECDbContext, ResourceCategory, Guid>, IResourceCategoryRepository
{
    public EfCoreResourceCategoryRepository(IDbContextProvider<ECDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<List<ResourceCategory>> GetListAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        string? description,
        int? displayOrderMin,
        int? displayOrderMax,
        Guid? parentId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Filtering comes first, so sorting and paging act only on matching rows.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, alias, description, displayOrderMin, displayOrderMax, parentId);
        // A null, empty or whitespace sorting string falls back to the default from
        // ResourceCategoryConsts. Any other string is parsed by System.Linq.Dynamic.Core as member
        // names with optional directions.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? ResourceCategoryConsts.GetDefaultSorting(false) : sorting);
        // PageBy skips skipCount rows and then takes maxResultCount rows. With skipCount 20 and
        // maxResultCount 10 the result is rows 21 to 30 of the sorted set, and the defaults return
        // every row.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    public virtual async Task<long> GetCountAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        string? description,
        int? displayOrderMin,
        int? displayOrderMax,
        Guid? parentId,
        CancellationToken cancellationToken = default)
    {
        // Uses the same filter as GetListAsync with no sorting or paging, and the database counts
        // the rows as a long.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, alias, description, displayOrderMin, displayOrderMax, parentId);
        return await query.LongCountAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// A null parentId adds no parent condition at all. Any other value, Guid.Empty included, must
    /// equal ParentId.
    /// </summary>
    protected virtual IQueryable<ResourceCategory> ApplyFilter(
        IQueryable<ResourceCategory> query,
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        string? description,
        int? displayOrderMin,
        int? displayOrderMax,
        Guid? parentId)
    {
        // WhereIf adds each predicate only when its condition holds, so with every argument null
        // or blank the query comes back unfiltered. filterText passes when any of the four text
        // fields contains it. Example: name "box" with displayOrderMax 5 keeps rows whose Name
        // contains "box" and whose DisplayOrder is at most 5.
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
            .WhereIf(displayOrderMin.HasValue, e => e.DisplayOrder >= displayOrderMin!.Value)
            .WhereIf(displayOrderMax.HasValue, e => e.DisplayOrder <= displayOrderMax!.Value)
            .WhereIf(parentId.HasValue, e => e.ParentId == parentId);
    }
}
