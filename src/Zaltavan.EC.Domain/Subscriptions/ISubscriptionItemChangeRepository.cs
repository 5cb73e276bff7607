/*
 * Extends the generic SubscriptionItemChange repository with filtered counts and lists, lookups
 * that return the change with its linked rows, and a filtered bulk delete. Every method takes the
 * same filter set in the same order, and every filter defaults to null, so callers name only the
 * filters they need.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionItemChangeRepository : IRepository<SubscriptionItemChange, Guid>
    {
        /// <summary>
        /// Filters by text, by three time ranges (changed, planned and replanned), and by item
        /// state, change reason, remark and subscription item.
        /// </summary>
        Task<long> GetCountAsync(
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
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Applies the same filters as GetCountAsync, then sorting and paging. By default, paging
        /// skips nothing and has no limit.
        /// </summary>
        Task<List<SubscriptionItemChange>> GetListAsync(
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
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Same filters and paging as GetListAsync, but each row comes with its navigation
        /// properties.
        /// </summary>
        Task<List<SubscriptionItemChangeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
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
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Fetches one change by id with its navigation properties.
        /// </summary>
        Task<SubscriptionItemChangeWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same filters in the same order as GetCountAsync, without sorting or paging,
        /// and returns no count of what it removed.
        /// </summary>
        Task DeleteAllAsync(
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
            CancellationToken cancellationToken = default);
    }
}
