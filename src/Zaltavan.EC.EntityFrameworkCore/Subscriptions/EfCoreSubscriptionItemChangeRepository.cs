/*
 * Queries and deletes SubscriptionItemChange rows through Entity Framework Core, on top of ABP's
 * generic EfCoreRepository. Every public query method starts from GetQueryableAsync and narrows it
 * with the same ApplyFilter. It then counts, sorts and pages, or deletes the result. The
 * navigation variants also pair each filtered change with its SubscriptionItem through
 * GetQueryForNavigationPropertiesAsync. Queries stay deferred until LongCountAsync, ToListAsync or
 * FirstOrDefaultAsync runs them, so filtering, joining, sorting and paging are done by the
 * database together.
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

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// Plain create, read, update and delete of SubscriptionItemChange by Guid key come from the
    /// EfCoreRepository base; the members below add filtered counting, listing and deletion.
    /// </summary>
    public class EfCoreSubscriptionItemChangeRepository : EfCoreRepository<ECDbContext, SubscriptionItemChange, Guid>, ISubscriptionItemChangeRepository
    {
        public EfCoreSubscriptionItemChangeRepository(IDbContextProvider<ECDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }

        /// <summary>
        /// Counts the changes that match every supplied filter. A null argument, or a string that
        /// is only whitespace, leaves its filter out, so a call with no arguments counts every row
        /// the queryable returns.
        /// </summary>
        public virtual async Task<long> GetCountAsync(
            string? filterText = null,
            DateTime? changedTimeMin = null,
            DateTime? changedTimeMax = null,
            DateTime? plannedTimeMin = null,
            DateTime? plannedTimeMax = null,
            DateTime? replannedTimeMin = null,
            DateTime? replannedTimeMax = null,
            SubscriptionItemStatus? state = null,
            SubscriptionItemChangeReason? changeReason = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            CancellationToken cancellationToken = default)
        {
            // The eleven filters reach ApplyFilter by position, so this list must keep
            // ApplyFilter's parameter order. The six DateTime? bounds would still compile if two
            // of them were swapped.
            var query = ApplyFilter(await GetQueryableAsync(), filterText, changedTimeMin, changedTimeMax, plannedTimeMin, plannedTimeMax, replannedTimeMin, replannedTimeMax, state, changeReason, remark, subscriptionItemId);
            // GetCancellationToken from the ABP base replaces a default token with the ambient
            // one.
            return await query.LongCountAsync(GetCancellationToken(cancellationToken));
        }

        public virtual async Task<List<SubscriptionItemChange>> GetListAsync(
            string? filterText = null,
            DateTime? changedTimeMin = null,
            DateTime? changedTimeMax = null,
            DateTime? plannedTimeMin = null,
            DateTime? plannedTimeMax = null,
            DateTime? replannedTimeMin = null,
            DateTime? replannedTimeMax = null,
            SubscriptionItemStatus? state = null,
            SubscriptionItemChangeReason? changeReason = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default)
        {
            var query = ApplyFilter(await GetQueryableAsync(), filterText, changedTimeMin, changedTimeMax, plannedTimeMin, plannedTimeMax, replannedTimeMin, replannedTimeMax, state, changeReason, remark, subscriptionItemId);
            // System.Linq.Dynamic.Core parses the sort string at run time against
            // SubscriptionItemChange members, for example "ChangedTime desc", and an unknown
            // member name fails only then. A null, empty or whitespace value uses
            // SubscriptionItemChangeConsts.GetDefaultSorting(false).
            query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionItemChangeConsts.GetDefaultSorting(false) : sorting);
            // Ordering comes before PageBy so that Skip/Take cut each page from a defined order.
            // With the defaults, skip 0 and max int.MaxValue, every match is returned.
            return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
        }

        /// <summary>
        /// Filters, sorts and pages like GetListAsync, but each result pairs the change with its
        /// SubscriptionItem, which is null when none matches.
        /// </summary>
        public virtual async Task<List<SubscriptionItemChangeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
            string? filterText = null,
            DateTime? changedTimeMin = null,
            DateTime? changedTimeMax = null,
            DateTime? plannedTimeMin = null,
            DateTime? plannedTimeMax = null,
            DateTime? replannedTimeMin = null,
            DateTime? replannedTimeMax = null,
            SubscriptionItemStatus? state = null,
            SubscriptionItemChangeReason? changeReason = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default)
        {
            // ApplyFilter runs on the bare change query before the join, so the filters test only
            // SubscriptionItemChange columns and never fields of the joined SubscriptionItem.
            var query = await GetQueryForNavigationPropertiesAsync(ApplyFilter(await GetQueryableAsync(), filterText, changedTimeMin, changedTimeMax, plannedTimeMin, plannedTimeMax, replannedTimeMin, replannedTimeMax, state, changeReason, remark, subscriptionItemId));
            // After the projection, the entity sits under the wrapper's SubscriptionItemChange
            // member. The sort applied is whatever SubscriptionItemSortingHelper.Normalize returns
            // when given the caller's string, that member name and the GetDefaultSorting(true)
            // default.
            query = query.OrderBy(SubscriptionItemSortingHelper.Normalize(sorting, "SubscriptionItemChange", SubscriptionItemChangeConsts.GetDefaultSorting(true)));
            return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
        }

        public virtual async Task<SubscriptionItemChangeWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id, CancellationToken cancellationToken = default)
        {
            // Restricting to the id before the join means the join only runs for that one change.
            var query = await GetQueryForNavigationPropertiesAsync((await GetQueryableAsync()).Where(e => e.Id == id));
            var result = await query.FirstOrDefaultAsync(GetCancellationToken(cancellationToken));
            // Null only when no change has this id. A missing SubscriptionItem does not lead here,
            // because the left join just leaves that property null.
            if (result == null)
            {
                throw new EntityNotFoundException(typeof(SubscriptionItemChange), id);
            }

            return result;
        }

        /// <summary>
        /// Deletes every change matching the filters, using ApplyFilter's rules. With every
        /// argument null, it deletes every row the queryable returns.
        /// </summary>
        public virtual async Task DeleteAllAsync(
            string? filterText = null,
            DateTime? changedTimeMin = null,
            DateTime? changedTimeMax = null,
            DateTime? plannedTimeMin = null,
            DateTime? plannedTimeMax = null,
            DateTime? replannedTimeMin = null,
            DateTime? replannedTimeMax = null,
            SubscriptionItemStatus? state = null,
            SubscriptionItemChangeReason? changeReason = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            CancellationToken cancellationToken = default)
        {
            var query = ApplyFilter(await GetQueryableAsync(), filterText, changedTimeMin, changedTimeMax, plannedTimeMin, plannedTimeMax, replannedTimeMin, replannedTimeMax, state, changeReason, remark, subscriptionItemId);
            // Only the Id column is read, and the whole id list is built in memory before any
            // deletion starts.
            var ids = await query.Select(e => e.Id).ToListAsync(GetCancellationToken(cancellationToken));
            // DeleteManyAsync from the base deletes by these fixed ids, so the filters are not
            // checked again at delete time.
            await DeleteManyAsync(ids);
        }

        /// <summary>
        /// Left-joins each change to the SubscriptionItem whose Id equals its SubscriptionItemId.
        /// The join ... into plus DefaultIfEmpty form keeps the change with a null SubscriptionItem
        /// when the key is null or matches nothing. The returned query is not yet executed, and the
        /// caller adds ordering, paging and execution.
        /// </summary>
        protected virtual async Task<IQueryable<SubscriptionItemChangeWithNavigationProperties>> GetQueryForNavigationPropertiesAsync(IQueryable<SubscriptionItemChange> subscriptionItemChanges)
        {
            var dbContext = await GetDbContextAsync();
            return from subscriptionItemChange in subscriptionItemChanges
                   join subscriptionItem in dbContext.SubscriptionItems on subscriptionItemChange.SubscriptionItemId equals subscriptionItem.Id into subscriptionItems
                   from subscriptionItem in subscriptionItems.DefaultIfEmpty()
                   select new SubscriptionItemChangeWithNavigationProperties
                   {
                       SubscriptionItemChange = subscriptionItemChange,
                       SubscriptionItem = subscriptionItem
                   };
        }

        /// <summary>
        /// Adds one WhereIf per argument, and each predicate is added only when its argument has a
        /// value (for strings, not null, empty or whitespace). All added predicates combine with
        /// AND.
        /// </summary>
        protected virtual IQueryable<SubscriptionItemChange> ApplyFilter(
            IQueryable<SubscriptionItemChange> query,
            string? filterText,
            DateTime? changedTimeMin,
            DateTime? changedTimeMax,
            DateTime? plannedTimeMin,
            DateTime? plannedTimeMax,
            DateTime? replannedTimeMin,
            DateTime? replannedTimeMax,
            SubscriptionItemStatus? state,
            SubscriptionItemChangeReason? changeReason,
            string? remark,
            Guid? subscriptionItemId)
        {
            // filterText and remark both test Remark by substring, so when both are given Remark
            // must contain each, and in the database a null Remark matches neither. Min and Max
            // bounds are inclusive: changedTimeMin 09:00 and changedTimeMax 17:00 keep a change at
            // 17:00 but drop one at 17:01. A Min later than its Max leaves nothing. For state,
            // changeReason and subscriptionItemId, only null skips the filter.
            return query
                .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Remark!.Contains(filterText!))
                .WhereIf(changedTimeMin.HasValue, e => e.ChangedTime >= changedTimeMin!.Value)
                .WhereIf(changedTimeMax.HasValue, e => e.ChangedTime <= changedTimeMax!.Value)
                .WhereIf(plannedTimeMin.HasValue, e => e.PlannedTime >= plannedTimeMin!.Value)
                .WhereIf(plannedTimeMax.HasValue, e => e.PlannedTime <= plannedTimeMax!.Value)
                .WhereIf(replannedTimeMin.HasValue, e => e.ReplannedTime >= replannedTimeMin!.Value)
                .WhereIf(replannedTimeMax.HasValue, e => e.ReplannedTime <= replannedTimeMax!.Value)
                .WhereIf(state.HasValue, e => e.State == state)
                .WhereIf(changeReason.HasValue, e => e.ChangeReason == changeReason)
                .WhereIf(!string.IsNullOrWhiteSpace(remark), e => e.Remark!.Contains(remark!))
                .WhereIf(subscriptionItemId.HasValue, e => e.SubscriptionItemId == subscriptionItemId);
        }
    }
}
