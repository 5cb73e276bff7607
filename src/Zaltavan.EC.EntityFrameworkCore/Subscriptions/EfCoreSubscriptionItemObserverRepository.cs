/*
 * Reads, counts and deletes SubscriptionItemObserver rows through Entity Framework Core, on top of
 * ABP's generic EfCoreRepository. The count, list and delete methods share one ApplyFilter, so the
 * same arguments select the same rows in each. The list methods add a run-time sort and PageBy.
 * The navigation variants pass the filtered rows through GetQueryForNavigationPropertiesAsync to
 * attach six related entities. Queries are composed without running until LongCountAsync,
 * ToListAsync or FirstOrDefaultAsync, so the database executes filtering, joins, sorting and
 * paging together.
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
    /// Single-entity reads and writes by Guid key come from the EfCoreRepository base; this class
    /// adds filtered counting, listing, joined reads and bulk deletion.
    /// </summary>
    public class EfCoreSubscriptionItemObserverRepository : EfCoreRepository<ECDbContext, SubscriptionItemObserver, Guid>, ISubscriptionItemObserverRepository
    {
        public EfCoreSubscriptionItemObserverRepository(IDbContextProvider<ECDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }

        /// <summary>
        /// Counts the observers matching all supplied filters. A null argument, or a
        /// whitespace-only string, leaves its filter out, so with no arguments every row the
        /// queryable returns is counted.
        /// </summary>
        public virtual async Task<long> GetCountAsync(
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
            CancellationToken cancellationToken = default)
        {
            // The nineteen filter arguments go to ApplyFilter by position, so their order here has
            // to follow its parameter list. Adjacent Guid? or DateTime? parameters would still
            // compile if swapped, yet would filter the wrong column.
            var query = ApplyFilter(await GetQueryableAsync(), filterText, observerId, attendedDateTimeMin, attendedDateTimeMax, isPrincipal, isAssistant, consumerId, startTimeMin, startTimeMax, endTimeMin, endTimeMax, commissionMin, commissionMax, commissionByPercentage, subscriptionPaymentId, subscriptionId, resourceId, remark, subscriptionItemId);
            // GetCancellationToken from the ABP base substitutes the ambient token when the
            // default one is passed.
            return await query.LongCountAsync(GetCancellationToken(cancellationToken));
        }

        /// <summary>
        /// Returns one page of filtered observers without related data.
        /// </summary>
        public virtual async Task<List<SubscriptionItemObserver>> GetListAsync(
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
            CancellationToken cancellationToken = default)
        {
            var query = ApplyFilter(await GetQueryableAsync(), filterText, observerId, attendedDateTimeMin, attendedDateTimeMax, isPrincipal, isAssistant, consumerId, startTimeMin, startTimeMax, endTimeMin, endTimeMax, commissionMin, commissionMax, commissionByPercentage, subscriptionPaymentId, subscriptionId, resourceId, remark, subscriptionItemId);
            // System.Linq.Dynamic.Core parses the sort string at run time against
            // SubscriptionItemObserver members, for example "Commission desc", and an unknown
            // member name fails at run time. Null or whitespace uses
            // SubscriptionItemObserverConsts.GetDefaultSorting(false).
            query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionItemObserverConsts.GetDefaultSorting(false) : sorting);
            // Sorting precedes paging so that Skip/Take slice a defined order. skipCount 0 with
            // maxResultCount 25 gives the first 25 matches, and the int.MaxValue default returns
            // them all.
            return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
        }

        /// <summary>
        /// Same filtering, sorting and paging as GetListAsync, but each observer is wrapped
        /// together with its item, its Staffs row, its consumer user, its payment, its subscription
        /// and its resource.
        /// </summary>
        public virtual async Task<List<SubscriptionItemObserverWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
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
            CancellationToken cancellationToken = default)
        {
            // Filters run on the bare observer query before joining, so they test only
            // SubscriptionItemObserver columns such as ObserverId, never fields of the joined
            // Staffs or Users rows.
            var query = await GetQueryForNavigationPropertiesAsync(ApplyFilter(await GetQueryableAsync(), filterText, observerId, attendedDateTimeMin, attendedDateTimeMax, isPrincipal, isAssistant, consumerId, startTimeMin, startTimeMax, endTimeMin, endTimeMax, commissionMin, commissionMax, commissionByPercentage, subscriptionPaymentId, subscriptionId, resourceId, remark, subscriptionItemId));
            // Sort members now sit on the wrapper, with the observer under its
            // SubscriptionItemObserver member. The ordering applied is the result of
            // SubscriptionItemSortingHelper.Normalize given the caller's string, that member name
            // and the GetDefaultSorting(true) default.
            query = query.OrderBy(SubscriptionItemSortingHelper.Normalize(sorting, "SubscriptionItemObserver", SubscriptionItemObserverConsts.GetDefaultSorting(true)));
            return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
        }

        /// <summary>
        /// Returns one observer with its related entities, or throws EntityNotFoundException when
        /// no observer has that id.
        /// </summary>
        public virtual async Task<SubscriptionItemObserverWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id, CancellationToken cancellationToken = default)
        {
            // Filtering to the id before the joins limits the six joins to that single observer.
            var query = await GetQueryForNavigationPropertiesAsync((await GetQueryableAsync()).Where(e => e.Id == id));
            var result = await query.FirstOrDefaultAsync(GetCancellationToken(cancellationToken));
            // Null only when the observer itself is absent. Missing related rows just leave their
            // properties null, because every join is a left join.
            if (result == null)
            {
                throw new EntityNotFoundException(typeof(SubscriptionItemObserver), id);
            }

            return result;
        }

        /// <summary>
        /// Deletes all observers matching the filters, using ApplyFilter's rules. With every
        /// argument null, it removes every row the queryable returns.
        /// </summary>
        public virtual async Task DeleteAllAsync(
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
            CancellationToken cancellationToken = default)
        {
            var query = ApplyFilter(await GetQueryableAsync(), filterText, observerId, attendedDateTimeMin, attendedDateTimeMax, isPrincipal, isAssistant, consumerId, startTimeMin, startTimeMax, endTimeMin, endTimeMax, commissionMin, commissionMax, commissionByPercentage, subscriptionPaymentId, subscriptionId, resourceId, remark, subscriptionItemId);
            // Only ids are read, and the whole list is built in memory before deletion starts.
            var ids = await query.Select(e => e.Id).ToListAsync(GetCancellationToken(cancellationToken));
            // DeleteManyAsync from the base repository deletes by these ids, so rows that stop
            // matching after the read are still deleted.
            await DeleteManyAsync(ids);
        }

        /// <summary>
        /// Left-joins each observer to six tables, each by one of its own keys: SubscriptionItemId
        /// to SubscriptionItems, ObserverId to Staffs, ConsumerId to Users, SubscriptionPaymentId
        /// to SubscriptionPayments, SubscriptionId to Subscriptions and ResourceId to Resources.
        /// The joins are separate, so one missing target nulls only its own property.
        /// </summary>
        protected virtual async Task<IQueryable<SubscriptionItemObserverWithNavigationProperties>> GetQueryForNavigationPropertiesAsync(IQueryable<SubscriptionItemObserver> subscriptionItemObservers)
        {
            // The DbContext exposes the related sets; they and the incoming filtered query form
            // one deferred query that the caller executes.
            var dbContext = await GetDbContextAsync();
            // Each join ... into plus DefaultIfEmpty pair keeps the observer when the key is null
            // or matches nothing, instead of dropping it as an inner join would. When each target
            // Id is unique, an observer yields exactly one row, so paging counts observers.
            return from subscriptionItemObserver in subscriptionItemObservers
                   join subscriptionItem in dbContext.SubscriptionItems on subscriptionItemObserver.SubscriptionItemId equals subscriptionItem.Id into subscriptionItems
                   from subscriptionItem in subscriptionItems.DefaultIfEmpty()
                   join observer in dbContext.Staffs on subscriptionItemObserver.ObserverId equals observer.Id into observers
                   from observer in observers.DefaultIfEmpty()
                   join consumer in dbContext.Users on subscriptionItemObserver.ConsumerId equals consumer.Id into consumers
                   from consumer in consumers.DefaultIfEmpty()
                   join subscriptionPayment in dbContext.SubscriptionPayments on subscriptionItemObserver.SubscriptionPaymentId equals subscriptionPayment.Id into subscriptionPayments
                   from subscriptionPayment in subscriptionPayments.DefaultIfEmpty()
                   join subscription in dbContext.Subscriptions on subscriptionItemObserver.SubscriptionId equals subscription.Id into subscriptions
                   from subscription in subscriptions.DefaultIfEmpty()
                   join resource in dbContext.Resources on subscriptionItemObserver.ResourceId equals resource.Id into resources
                   from resource in resources.DefaultIfEmpty()
                   select new SubscriptionItemObserverWithNavigationProperties
                   {
                       // The observer is always set. Observer holds the matched Staffs row and
                       // Consumer the matched Users row, and either may be null.
                       SubscriptionItemObserver = subscriptionItemObserver,
                       SubscriptionItem = subscriptionItem,
                       Observer = observer,
                       Consumer = consumer,
                       SubscriptionPayment = subscriptionPayment,
                       Subscription = subscription,
                       Resource = resource
                   };
        }

        /// <summary>
        /// Builds the filtered query with one WhereIf per argument. Each predicate is added only
        /// when its argument has a value (for strings, not null, empty or whitespace), and the
        /// added predicates combine with AND.
        /// </summary>
        protected virtual IQueryable<SubscriptionItemObserver> ApplyFilter(
            IQueryable<SubscriptionItemObserver> query,
            string? filterText,
            Guid? observerId,
            DateTime? attendedDateTimeMin,
            DateTime? attendedDateTimeMax,
            bool? isPrincipal,
            bool? isAssistant,
            Guid? consumerId,
            DateTime? startTimeMin,
            DateTime? startTimeMax,
            DateTime? endTimeMin,
            DateTime? endTimeMax,
            decimal? commissionMin,
            decimal? commissionMax,
            bool? commissionByPercentage,
            Guid? subscriptionPaymentId,
            Guid? subscriptionId,
            Guid? resourceId,
            string? remark,
            Guid? subscriptionItemId)
        {
            // filterText and remark both test Remark by substring, so giving both requires Remark
            // to contain each, and in the database a null Remark matches neither. For bool?
            // filters only null is skipped: isPrincipal false keeps only rows whose IsPrincipal is
            // false. Ranges are inclusive at both ends: commissionMin 5 and commissionMax 10 keep
            // 5 and 10 but not 10.5, and they compare the raw Commission value whatever
            // CommissionByPercentage holds. A Min above its Max returns nothing.
            return query
                .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Remark!.Contains(filterText!))
                .WhereIf(observerId.HasValue, e => e.ObserverId == observerId)
                .WhereIf(attendedDateTimeMin.HasValue, e => e.AttendedDateTime >= attendedDateTimeMin!.Value)
                .WhereIf(attendedDateTimeMax.HasValue, e => e.AttendedDateTime <= attendedDateTimeMax!.Value)
                .WhereIf(isPrincipal.HasValue, e => e.IsPrincipal == isPrincipal)
                .WhereIf(isAssistant.HasValue, e => e.IsAssistant == isAssistant)
                .WhereIf(consumerId.HasValue, e => e.ConsumerId == consumerId)
                .WhereIf(startTimeMin.HasValue, e => e.StartTime >= startTimeMin!.Value)
                .WhereIf(startTimeMax.HasValue, e => e.StartTime <= startTimeMax!.Value)
                .WhereIf(endTimeMin.HasValue, e => e.EndTime >= endTimeMin!.Value)
                .WhereIf(endTimeMax.HasValue, e => e.EndTime <= endTimeMax!.Value)
                .WhereIf(commissionMin.HasValue, e => e.Commission >= commissionMin!.Value)
                .WhereIf(commissionMax.HasValue, e => e.Commission <= commissionMax!.Value)
                .WhereIf(commissionByPercentage.HasValue, e => e.CommissionByPercentage == commissionByPercentage)
                .WhereIf(subscriptionPaymentId.HasValue, e => e.SubscriptionPaymentId == subscriptionPaymentId)
                .WhereIf(subscriptionId.HasValue, e => e.SubscriptionId == subscriptionId)
                .WhereIf(resourceId.HasValue, e => e.ResourceId == resourceId)
                .WhereIf(!string.IsNullOrWhiteSpace(remark), e => e.Remark!.Contains(remark!))
                .WhereIf(subscriptionItemId.HasValue, e => e.SubscriptionItemId == subscriptionItemId);
        }
    }
}
