/*
 * Extends the generic ResourceType repository with a filtered, sortable, pageable list query and a
 * count over the same filters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.EC.Resources;

public interface IResourceTypeRepository : IRepository<ResourceType, Guid>
{
    /// <summary>
    /// Every filter is nullable, including the isMustBeSubscribed flag, and displayOrderMin and
    /// displayOrderMax give a range. By default, paging skips nothing and has no limit.
    /// </summary>
    Task<List<ResourceType>> GetListAsync(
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
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same filters in the same order as GetListAsync, without sorting or paging.
    /// </summary>
    Task<long> GetCountAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        string? description,
        bool? isMustBeSubscribed,
        int? displayOrderMin,
        int? displayOrderMax,
        CancellationToken cancellationToken = default);
}
