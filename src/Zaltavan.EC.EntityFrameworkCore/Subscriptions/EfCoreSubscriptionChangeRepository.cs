/*
 * Queries subscription changes through the EF Core context, either alone or left-joined with the
 * subscription they belong to. Every list and count method passes its criteria through ApplyFilter
 * on SubscriptionChange before any join, so the joined list, the plain list and the count agree on
 * which changes match. The joined path projects into SubscriptionChangeWithNavigationProperties in
 * GetQueryForNavigationPropertiesAsync and then sorts and pages that projection. Queries stay
 * deferred until the closing ToListAsync, FirstOrDefaultAsync or LongCountAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Zaltavan.EC.EntityFrameworkCore;

namespace Zaltavan.EC.Subscriptions;

/// <summary>
/// Adds criteria-based and joined queries to the ABP repository for SubscriptionChange keyed by
/// Guid.
/// </summary>
public class EfCoreSubscriptionChangeRepository : EfCoreRepository<ECDbContext, SubscriptionChange, Guid>, ISubscriptionChangeRepository
{
    public EfCoreSubscriptionChangeRepository(IDbContextProvider<ECDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    public virtual async Task<SubscriptionChangeWithNavigationProperties> GetWithNavigationPropertiesAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // Narrowing to the Id first means the join sees at most one change.
        var subscriptionChanges = (await GetQueryableAsync()).Where(e => e.Id == id);
        // A change whose subscription is missing still yields a row, with Subscription null.
        var result = await (await GetQueryForNavigationPropertiesAsync(subscriptionChanges))
            .FirstOrDefaultAsync(GetCancellationToken(cancellationToken));
        // No row means no change with that Id. This is reported as EntityNotFoundException with
        // the type and Id instead of returning null.
        if (result == null)
        {
            throw new EntityNotFoundException(typeof(SubscriptionChange), id);
        }

        return result;
    }

    public virtual async Task<List<SubscriptionChangeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText,
        DateTime? changedTimeMin,
        DateTime? changedTimeMax,
        string? remark,
        SubscriptionStatus? state,
        SubscriptionChangeReason? changeReason,
        Guid? subscriptionId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Filtering before the join means the criteria can only test SubscriptionChange members.
        var subscriptionChanges = ApplyFilter(await GetQueryableAsync(), filterText, changedTimeMin, changedTimeMax, remark, state, changeReason, subscriptionId);
        var query = await GetQueryForNavigationPropertiesAsync(subscriptionChanges);
        // Sorting runs on the projection, so a sorting string must name its members. The default
        // is requested with true here and with false in GetListAsync.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionChangeConsts.GetDefaultSorting(true) : sorting);
        // Paging comes last, and the defaults of skipCount 0 and maxResultCount int.MaxValue
        // return every match.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    public virtual async Task<List<SubscriptionChange>> GetListAsync(
        string? filterText,
        DateTime? changedTimeMin,
        DateTime? changedTimeMax,
        string? remark,
        SubscriptionStatus? state,
        SubscriptionChangeReason? changeReason,
        Guid? subscriptionId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Applies the same filter as the joined list but skips the join and returns bare entities.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, changedTimeMin, changedTimeMax, remark, state, changeReason, subscriptionId);
        // The default sorting is requested with false, because members are addressed on
        // SubscriptionChange directly.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionChangeConsts.GetDefaultSorting(false) : sorting);
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    public virtual async Task<long> GetCountAsync(
        string? filterText,
        DateTime? changedTimeMin,
        DateTime? changedTimeMax,
        string? remark,
        SubscriptionStatus? state,
        SubscriptionChangeReason? changeReason,
        Guid? subscriptionId,
        CancellationToken cancellationToken = default)
    {
        // Uses the same filter as both lists, so the count can size the pages of either. The left
        // join on Id neither adds nor drops change rows.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, changedTimeMin, changedTimeMax, remark, state, changeReason, subscriptionId);
        return await query.LongCountAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>Left-joins each change with its subscription.</summary>
    protected virtual async Task<IQueryable<SubscriptionChangeWithNavigationProperties>> GetQueryForNavigationPropertiesAsync(
        IQueryable<SubscriptionChange> subscriptionChanges)
    {
        // The context is fetched on each call to reach the Subscriptions set.
        var dbContext = await GetDbContextAsync();
        // The join into a group plus DefaultIfEmpty forms a left outer join, so changes with no
        // matching subscription are kept rather than dropped.
        return from subscriptionChange in subscriptionChanges
               join subscription in dbContext.Subscriptions on subscriptionChange.SubscriptionId equals subscription.Id into subscriptions
               from subscription in subscriptions.DefaultIfEmpty()
               select new SubscriptionChangeWithNavigationProperties
               {
                   SubscriptionChange = subscriptionChange,
                   Subscription = subscription
               };
    }

    protected virtual IQueryable<SubscriptionChange> ApplyFilter(
        IQueryable<SubscriptionChange> query,
        string? filterText,
        DateTime? changedTimeMin,
        DateTime? changedTimeMax,
        string? remark,
        SubscriptionStatus? state,
        SubscriptionChangeReason? changeReason,
        Guid? subscriptionId)
    {
        // filterText searches only Remark, so when remark is also given both must be contained.
        // For example, filterText "late" with remark "fee" keeps only remarks containing both. The
        // ChangedTime bounds are inclusive, state and changeReason match by equality, and a
        // subscriptionId of Guid.Empty is treated like null.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e =>
                (e.Remark != null && e.Remark.Contains(filterText!)))
            .WhereIf(changedTimeMin.HasValue, e => e.ChangedTime >= changedTimeMin)
            .WhereIf(changedTimeMax.HasValue, e => e.ChangedTime <= changedTimeMax)
            .WhereIf(!string.IsNullOrWhiteSpace(remark), e => e.Remark != null && e.Remark.Contains(remark!))
            .WhereIf(state.HasValue, e => e.State == state)
            .WhereIf(changeReason.HasValue, e => e.ChangeReason == changeReason)
            .WhereIf(subscriptionId.HasValue && subscriptionId != Guid.Empty, e => e.SubscriptionId == subscriptionId);
    }
}
