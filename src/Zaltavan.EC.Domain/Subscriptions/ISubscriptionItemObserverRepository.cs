/*
 * Extends the generic SubscriptionItemObserver repository with filtered counts and lists, lookups
 * with linked rows, and a filtered bulk delete. Every method takes the same filter set in the same
 * order, and every filter defaults to null. The filters cover the observer and consumer ids, when
 * the observer attended, the principal and assistant flags, start and end times, the commission
 * amount and whether it is a percentage, and the linked payment, subscription, resource and item.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionItemObserverRepository : IRepository<SubscriptionItemObserver, Guid>
    {
        /// <summary>
        /// Filters by text and ids, and by ranges on attended date time, start time, end time and
        /// commission. The bool filters (isPrincipal, isAssistant, commissionByPercentage) are
        /// nullable, so null leaves that flag unfiltered. The links to payment, subscription,
        /// resource and subscription item are each an optional id.
        /// </summary>
        Task<long> GetCountAsync(
            string? filterText = null,
            Guid? observerId = null,
            DateTime? attendedDateTimeMin = null,
            DateTime? attendedDateTimeMax = null,
            bool? isPrincipal = null,
            bool? isAssistant = null,
            Guid? consumerId = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            decimal? commissionMin = null,
            decimal? commissionMax = null,
            bool? commissionByPercentage = null,
            Guid? subscriptionPaymentId = null,
            Guid? subscriptionId = null,
            Guid? resourceId = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Applies the same filters as GetCountAsync, then sorting and paging. By default, paging
        /// skips nothing and has no limit.
        /// </summary>
        Task<List<SubscriptionItemObserver>> GetListAsync(
            string? filterText = null,
            Guid? observerId = null,
            DateTime? attendedDateTimeMin = null,
            DateTime? attendedDateTimeMax = null,
            bool? isPrincipal = null,
            bool? isAssistant = null,
            Guid? consumerId = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            decimal? commissionMin = null,
            decimal? commissionMax = null,
            bool? commissionByPercentage = null,
            Guid? subscriptionPaymentId = null,
            Guid? subscriptionId = null,
            Guid? resourceId = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Same filters and paging as GetListAsync, but each observer row comes with its navigation
        /// properties.
        /// </summary>
        Task<List<SubscriptionItemObserverWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
            string? filterText = null,
            Guid? observerId = null,
            DateTime? attendedDateTimeMin = null,
            DateTime? attendedDateTimeMax = null,
            bool? isPrincipal = null,
            bool? isAssistant = null,
            Guid? consumerId = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            decimal? commissionMin = null,
            decimal? commissionMax = null,
            bool? commissionByPercentage = null,
            Guid? subscriptionPaymentId = null,
            Guid? subscriptionId = null,
            Guid? resourceId = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Fetches one observer entry by id with its navigation properties.
        /// </summary>
        Task<SubscriptionItemObserverWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same filters in the same order as GetCountAsync, without sorting or paging,
        /// and returns no count of what it removed.
        /// </summary>
        Task DeleteAllAsync(
            string? filterText = null,
            Guid? observerId = null,
            DateTime? attendedDateTimeMin = null,
            DateTime? attendedDateTimeMax = null,
            bool? isPrincipal = null,
            bool? isAssistant = null,
            Guid? consumerId = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            decimal? commissionMin = null,
            decimal? commissionMax = null,
            bool? commissionByPercentage = null,
            Guid? subscriptionPaymentId = null,
            Guid? subscriptionId = null,
            Guid? resourceId = null,
            string? remark = null,
            Guid? subscriptionItemId = null,
            CancellationToken cancellationToken = default);
    }
}
