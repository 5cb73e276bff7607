/*
 * Extends the generic SubscriptionChange repository with lookups that return a change together
 * with its linked rows, filtered list queries and a count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionChangeRepository : IRepository<SubscriptionChange, Guid>
    {
        /// <summary>
        /// Fetches one change by id with its navigation properties.
        /// </summary>
        Task<SubscriptionChangeWithNavigationProperties> GetWithNavigationPropertiesAsync(
            Guid id,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Filters by text, a changed-time range, remark, state, change reason and subscription.
        /// Results can be sorted and paged; by default, paging skips nothing and has no limit.
        /// </summary>
        Task<List<SubscriptionChangeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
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
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same filters as the navigation query but returns only the change entities.
        /// </summary>
        Task<List<SubscriptionChange>> GetListAsync(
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
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same filters in the same order as the list queries, without sorting or paging.
        /// </summary>
        Task<long> GetCountAsync(
            string? filterText,
            DateTime? changedTimeMin,
            DateTime? changedTimeMax,
            string? remark,
            SubscriptionStatus? state,
            SubscriptionChangeReason? changeReason,
            Guid? subscriptionId,
            CancellationToken cancellationToken = default);
    }
}
