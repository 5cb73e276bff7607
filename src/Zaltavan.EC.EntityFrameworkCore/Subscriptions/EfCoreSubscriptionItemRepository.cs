/*
 * Reads, counts and deletes SubscriptionItem rows through Entity Framework Core, building every
 * query from the ABP repository's queryable. The count, list and delete methods all pass their
 * arguments unchanged to ApplyFilter, which turns each supplied argument into one predicate, so
 * identical arguments select identical rows in each method. The list methods then sort with a
 * run-time sort string and page with PageBy. The navigation-property methods first pass the
 * filtered items through GetQueryForNavigationPropertiesAsync, which left-joins six related tables
 * and wraps each row. Nothing runs until LongCountAsync, ToListAsync or FirstOrDefaultAsync
 * executes the composed query.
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
    /// Inserts, updates and single-entity reads by Guid key come from the EfCoreRepository base.
    /// This class adds filtered counting, paged listing, reads with related entities, and bulk
    /// deletion.
    /// </summary>
    public class EfCoreSubscriptionItemRepository : EfCoreRepository<ECDbContext, SubscriptionItem, Guid>, ISubscriptionItemRepository
    {
        /// <summary>
        /// The provider supplies the ECDbContext of the current unit of work, which both
        /// GetQueryableAsync and GetDbContextAsync draw from, so the filtered query and the joined
        /// sets share one context.
        /// </summary>
        public EfCoreSubscriptionItemRepository(IDbContextProvider<ECDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }

        /// <summary>
        /// Counts the items matching every supplied filter. A null argument, or a whitespace-only
        /// string, leaves its filter out, so GetCountAsync() with no arguments counts all items the
        /// queryable returns. For the same arguments, the count equals the number of rows
        /// GetListAsync pages through.
        /// </summary>
        public virtual async Task<long> GetCountAsync(
            string? filterText = null,
            string? name = null,
            Guid? consumerId = null,
            SubscriptionItemStatus? state = null,
            SubscriptionConsumingMode? consumingMode = null,
            DateTime? plannedDateTimeMin = null,
            DateTime? plannedDateTimeMax = null,
            DateTime? consumedDateTimeMin = null,
            DateTime? consumedDateTimeMax = null,
            long? remindTimeSpanMin = null,
            long? remindTimeSpanMax = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            bool? isAllDayEvent = null,
            string? location = null,
            string? description = null,
            string? group = null,
            decimal? originalPriceMin = null,
            decimal? originalPriceMax = null,
            decimal? priceMin = null,
            decimal? priceMax = null,
            string? title = null,
            string? url = null,
            string? startTimeStr = null,
            string? endTimeStr = null,
            string? classNames = null,
            bool? editable = null,
            bool? startEditable = null,
            bool? durationEditable = null,
            bool? resourceEditable = null,
            bool? refundable = null,
            DateTime? belongDateMin = null,
            DateTime? belongDateMax = null,
            DateTime? negativeBelongDateMin = null,
            DateTime? negativeBelongDateMax = null,
            decimal? initialPriceMin = null,
            decimal? initialPriceMax = null,
            decimal? amountMin = null,
            decimal? amountMax = null,
            decimal? refundAmountMin = null,
            decimal? refundAmountMax = null,
            decimal? consumedAmountMin = null,
            decimal? consumedAmountMax = null,
            SubscriptionItemType? subscriptionItemType = null,
            DateTime? validDateMin = null,
            DateTime? validDateMax = null,
            Guid? subscriptionId = null,
            Guid? subscriptionPaymentId = null,
            Guid? resourceId = null,
            Guid? resourceCategoryId = null,
            Guid? resourceTypeId = null,
            CancellationToken cancellationToken = default)
        {
            // Arguments are passed positionally, so their order must match ApplyFilter's parameter
            // list exactly. Many neighbours share a type, such as the DateTime? and decimal?
            // Min/Max pairs, so a swap would still compile and quietly filter the wrong column.
            var query = ApplyFilter(await GetQueryableAsync(), filterText, name, consumerId, state, consumingMode, plannedDateTimeMin, plannedDateTimeMax, consumedDateTimeMin, consumedDateTimeMax, remindTimeSpanMin, remindTimeSpanMax, startTimeMin, startTimeMax, endTimeMin, endTimeMax, isAllDayEvent, location, description, group, originalPriceMin, originalPriceMax, priceMin, priceMax, title, url, startTimeStr, endTimeStr, classNames, editable, startEditable, durationEditable, resourceEditable, refundable, belongDateMin, belongDateMax, negativeBelongDateMin, negativeBelongDateMax, initialPriceMin, initialPriceMax, amountMin, amountMax, refundAmountMin, refundAmountMax, consumedAmountMin, consumedAmountMax, subscriptionItemType, validDateMin, validDateMax, subscriptionId, subscriptionPaymentId, resourceId, resourceCategoryId, resourceTypeId);
            // LongCountAsync returns a long, so totals above int.MaxValue fit.
            // GetCancellationToken from the ABP base uses the given token, or the ambient one when
            // the default is passed.
            return await query.LongCountAsync(GetCancellationToken(cancellationToken));
        }

        /// <summary>
        /// Returns one page of matching SubscriptionItem entities without related data. With
        /// skipCount 0 and maxResultCount int.MaxValue, the page is every match.
        /// </summary>
        public virtual async Task<List<SubscriptionItem>> GetListAsync(
            string? filterText = null,
            string? name = null,
            Guid? consumerId = null,
            SubscriptionItemStatus? state = null,
            SubscriptionConsumingMode? consumingMode = null,
            DateTime? plannedDateTimeMin = null,
            DateTime? plannedDateTimeMax = null,
            DateTime? consumedDateTimeMin = null,
            DateTime? consumedDateTimeMax = null,
            long? remindTimeSpanMin = null,
            long? remindTimeSpanMax = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            bool? isAllDayEvent = null,
            string? location = null,
            string? description = null,
            string? group = null,
            decimal? originalPriceMin = null,
            decimal? originalPriceMax = null,
            decimal? priceMin = null,
            decimal? priceMax = null,
            string? title = null,
            string? url = null,
            string? startTimeStr = null,
            string? endTimeStr = null,
            string? classNames = null,
            bool? editable = null,
            bool? startEditable = null,
            bool? durationEditable = null,
            bool? resourceEditable = null,
            bool? refundable = null,
            DateTime? belongDateMin = null,
            DateTime? belongDateMax = null,
            DateTime? negativeBelongDateMin = null,
            DateTime? negativeBelongDateMax = null,
            decimal? initialPriceMin = null,
            decimal? initialPriceMax = null,
            decimal? amountMin = null,
            decimal? amountMax = null,
            decimal? refundAmountMin = null,
            decimal? refundAmountMax = null,
            decimal? consumedAmountMin = null,
            decimal? consumedAmountMax = null,
            SubscriptionItemType? subscriptionItemType = null,
            DateTime? validDateMin = null,
            DateTime? validDateMax = null,
            Guid? subscriptionId = null,
            Guid? subscriptionPaymentId = null,
            Guid? resourceId = null,
            Guid? resourceCategoryId = null,
            Guid? resourceTypeId = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default)
        {
            // The argument order must again follow ApplyFilter's parameter list; sorting and
            // paging arguments are not passed to it.
            var query = ApplyFilter(await GetQueryableAsync(), filterText, name, consumerId, state, consumingMode, plannedDateTimeMin, plannedDateTimeMax, consumedDateTimeMin, consumedDateTimeMax, remindTimeSpanMin, remindTimeSpanMax, startTimeMin, startTimeMax, endTimeMin, endTimeMax, isAllDayEvent, location, description, group, originalPriceMin, originalPriceMax, priceMin, priceMax, title, url, startTimeStr, endTimeStr, classNames, editable, startEditable, durationEditable, resourceEditable, refundable, belongDateMin, belongDateMax, negativeBelongDateMin, negativeBelongDateMax, initialPriceMin, initialPriceMax, amountMin, amountMax, refundAmountMin, refundAmountMax, consumedAmountMin, consumedAmountMax, subscriptionItemType, validDateMin, validDateMax, subscriptionId, subscriptionPaymentId, resourceId, resourceCategoryId, resourceTypeId);
            // System.Linq.Dynamic.Core parses the sort string at run time against
            // SubscriptionItem's own members, for example "Price desc, StartTime". A null, empty
            // or whitespace value falls back to SubscriptionItemConsts.GetDefaultSorting(false). A
            // name that is not a member fails at run time rather than at compile time.
            query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionItemConsts.GetDefaultSorting(false) : sorting);
            // Ordering is applied before PageBy so that each Skip/Take window is cut from one
            // defined order. For example, skipCount 20 with maxResultCount 10 returns matches 21
            // to 30.
            return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
        }

        /// <summary>
        /// Same filters, sorting and paging as GetListAsync, but each element carries the item
        /// together with its Subscription, SubscriptionPayment, Resource, ResourceCategory,
        /// ResourceType and consumer user, any of which may be null.
        /// </summary>
        public virtual async Task<List<SubscriptionItemWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
            string? filterText = null,
            string? name = null,
            Guid? consumerId = null,
            SubscriptionItemStatus? state = null,
            SubscriptionConsumingMode? consumingMode = null,
            DateTime? plannedDateTimeMin = null,
            DateTime? plannedDateTimeMax = null,
            DateTime? consumedDateTimeMin = null,
            DateTime? consumedDateTimeMax = null,
            long? remindTimeSpanMin = null,
            long? remindTimeSpanMax = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            bool? isAllDayEvent = null,
            string? location = null,
            string? description = null,
            string? group = null,
            decimal? originalPriceMin = null,
            decimal? originalPriceMax = null,
            decimal? priceMin = null,
            decimal? priceMax = null,
            string? title = null,
            string? url = null,
            string? startTimeStr = null,
            string? endTimeStr = null,
            string? classNames = null,
            bool? editable = null,
            bool? startEditable = null,
            bool? durationEditable = null,
            bool? resourceEditable = null,
            bool? refundable = null,
            DateTime? belongDateMin = null,
            DateTime? belongDateMax = null,
            DateTime? negativeBelongDateMin = null,
            DateTime? negativeBelongDateMax = null,
            decimal? initialPriceMin = null,
            decimal? initialPriceMax = null,
            decimal? amountMin = null,
            decimal? amountMax = null,
            decimal? refundAmountMin = null,
            decimal? refundAmountMax = null,
            decimal? consumedAmountMin = null,
            decimal? consumedAmountMax = null,
            SubscriptionItemType? subscriptionItemType = null,
            DateTime? validDateMin = null,
            DateTime? validDateMax = null,
            Guid? subscriptionId = null,
            Guid? subscriptionPaymentId = null,
            Guid? resourceId = null,
            Guid? resourceCategoryId = null,
            Guid? resourceTypeId = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default)
        {
            // ApplyFilter runs on the plain SubscriptionItem query before the joins, so every
            // filter tests the item's own columns and none filters on a related entity's fields.
            var query = await GetQueryForNavigationPropertiesAsync(ApplyFilter(await GetQueryableAsync(), filterText, name, consumerId, state, consumingMode, plannedDateTimeMin, plannedDateTimeMax, consumedDateTimeMin, consumedDateTimeMax, remindTimeSpanMin, remindTimeSpanMax, startTimeMin, startTimeMax, endTimeMin, endTimeMax, isAllDayEvent, location, description, group, originalPriceMin, originalPriceMax, priceMin, priceMax, title, url, startTimeStr, endTimeStr, classNames, editable, startEditable, durationEditable, resourceEditable, refundable, belongDateMin, belongDateMax, negativeBelongDateMin, negativeBelongDateMax, initialPriceMin, initialPriceMax, amountMin, amountMax, refundAmountMin, refundAmountMax, consumedAmountMin, consumedAmountMax, subscriptionItemType, validDateMin, validDateMax, subscriptionId, subscriptionPaymentId, resourceId, resourceCategoryId, resourceTypeId));
            // After the projection, the sortable members live on
            // SubscriptionItemWithNavigationProperties, with the item under its SubscriptionItem
            // member. The caller's string, that member name and the GetDefaultSorting(true)
            // default go to SubscriptionItemSortingHelper.Normalize, and its result is the sort
            // applied.
            query = query.OrderBy(SubscriptionItemSortingHelper.Normalize(sorting, "SubscriptionItem", SubscriptionItemConsts.GetDefaultSorting(true)));
            // Paging applies to the joined rows. Each join matches on the related table's Id, so
            // when those ids are unique each item yields one row and pages count items.
            return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
        }

        /// <summary>
        /// Loads one item with its related entities, or throws EntityNotFoundException when no
        /// SubscriptionItem has the id.
        /// </summary>
        public virtual async Task<SubscriptionItemWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id, CancellationToken cancellationToken = default)
        {
            // The id filter is applied to the item query before the joins, so the joins only run
            // for that one item.
            var query = await GetQueryForNavigationPropertiesAsync((await GetQueryableAsync()).Where(e => e.Id == id));
            var result = await query.FirstOrDefaultAsync(GetCancellationToken(cancellationToken));
            // Only a missing item leads here. Missing related rows leave their properties null
            // instead, because every join is a left join.
            if (result == null)
            {
                throw new EntityNotFoundException(typeof(SubscriptionItem), id);
            }

            return result;
        }

        /// <summary>
        /// Deletes all items matching the filters, which follow the same rules as GetCountAsync. A
        /// call with every filter null is a full delete of every item the queryable returns.
        /// </summary>
        public virtual async Task DeleteAllAsync(
            string? filterText = null,
            string? name = null,
            Guid? consumerId = null,
            SubscriptionItemStatus? state = null,
            SubscriptionConsumingMode? consumingMode = null,
            DateTime? plannedDateTimeMin = null,
            DateTime? plannedDateTimeMax = null,
            DateTime? consumedDateTimeMin = null,
            DateTime? consumedDateTimeMax = null,
            long? remindTimeSpanMin = null,
            long? remindTimeSpanMax = null,
            DateTime? startTimeMin = null,
            DateTime? startTimeMax = null,
            DateTime? endTimeMin = null,
            DateTime? endTimeMax = null,
            bool? isAllDayEvent = null,
            string? location = null,
            string? description = null,
            string? group = null,
            decimal? originalPriceMin = null,
            decimal? originalPriceMax = null,
            decimal? priceMin = null,
            decimal? priceMax = null,
            string? title = null,
            string? url = null,
            string? startTimeStr = null,
            string? endTimeStr = null,
            string? classNames = null,
            bool? editable = null,
            bool? startEditable = null,
            bool? durationEditable = null,
            bool? resourceEditable = null,
            bool? refundable = null,
            DateTime? belongDateMin = null,
            DateTime? belongDateMax = null,
            DateTime? negativeBelongDateMin = null,
            DateTime? negativeBelongDateMax = null,
            decimal? initialPriceMin = null,
            decimal? initialPriceMax = null,
            decimal? amountMin = null,
            decimal? amountMax = null,
            decimal? refundAmountMin = null,
            decimal? refundAmountMax = null,
            decimal? consumedAmountMin = null,
            decimal? consumedAmountMax = null,
            SubscriptionItemType? subscriptionItemType = null,
            DateTime? validDateMin = null,
            DateTime? validDateMax = null,
            Guid? subscriptionId = null,
            Guid? subscriptionPaymentId = null,
            Guid? resourceId = null,
            Guid? resourceCategoryId = null,
            Guid? resourceTypeId = null,
            CancellationToken cancellationToken = default)
        {
            // Same positional call as in the other methods; a count with these arguments tells how
            // many items this call will delete.
            var query = ApplyFilter(await GetQueryableAsync(), filterText, name, consumerId, state, consumingMode, plannedDateTimeMin, plannedDateTimeMax, consumedDateTimeMin, consumedDateTimeMax, remindTimeSpanMin, remindTimeSpanMax, startTimeMin, startTimeMax, endTimeMin, endTimeMax, isAllDayEvent, location, description, group, originalPriceMin, originalPriceMax, priceMin, priceMax, title, url, startTimeStr, endTimeStr, classNames, editable, startEditable, durationEditable, resourceEditable, refundable, belongDateMin, belongDateMax, negativeBelongDateMin, negativeBelongDateMax, initialPriceMin, initialPriceMax, amountMin, amountMax, refundAmountMin, refundAmountMax, consumedAmountMin, consumedAmountMax, subscriptionItemType, validDateMin, validDateMax, subscriptionId, subscriptionPaymentId, resourceId, resourceCategoryId, resourceTypeId);
            // Only the Id column is read. The whole id list is held in memory before any deletion,
            // so its size grows with the number of matches.
            var ids = await query.Select(e => e.Id).ToListAsync(GetCancellationToken(cancellationToken));
            // Removal by these fixed ids is handed to DeleteManyAsync from the EfCoreRepository
            // base, so the filters are not reapplied at delete time.
            await DeleteManyAsync(ids);
        }

        /// <summary>
        /// Wraps each item of the given query with its related entities through six left outer
        /// joins, each on one of the item's foreign keys: SubscriptionId, SubscriptionPaymentId,
        /// ResourceId, ResourceCategoryId, ResourceTypeId, and ConsumerId matched against Users.
        /// The joins are independent, so an item with a ResourceId but no ResourceCategoryId still
        /// gets its Resource and a null ResourceCategory.
        /// </summary>
        protected virtual async Task<IQueryable<SubscriptionItemWithNavigationProperties>> GetQueryForNavigationPropertiesAsync(IQueryable<SubscriptionItem> subscriptionItems)
        {
            // The DbContext gives access to the related sets. The query passed in and these sets
            // are combined into one deferred query that the caller executes.
            var dbContext = await GetDbContextAsync();
            // join ... into followed by DefaultIfEmpty is the LINQ form of a left join. When a
            // foreign key is null or points to no row, the item is kept and that related value is
            // null, instead of the item being dropped.
            return from subscriptionItem in subscriptionItems
                   join subscription in dbContext.Subscriptions on subscriptionItem.SubscriptionId equals subscription.Id into subscriptions
                   from subscription in subscriptions.DefaultIfEmpty()
                   join subscriptionPayment in dbContext.SubscriptionPayments on subscriptionItem.SubscriptionPaymentId equals subscriptionPayment.Id into subscriptionPayments
                   from subscriptionPayment in subscriptionPayments.DefaultIfEmpty()
                   join resource in dbContext.Resources on subscriptionItem.ResourceId equals resource.Id into resources
                   from resource in resources.DefaultIfEmpty()
                   join resourceCategory in dbContext.ResourceCategories on subscriptionItem.ResourceCategoryId equals resourceCategory.Id into resourceCategories
                   from resourceCategory in resourceCategories.DefaultIfEmpty()
                   join resourceType in dbContext.ResourceTypes on subscriptionItem.ResourceTypeId equals resourceType.Id into resourceTypes
                   from resourceType in resourceTypes.DefaultIfEmpty()
                   join consumer in dbContext.Users on subscriptionItem.ConsumerId equals consumer.Id into consumers
                   from consumer in consumers.DefaultIfEmpty()
                   select new SubscriptionItemWithNavigationProperties
                   {
                       // The item itself is always set in the wrapper; only the six related
                       // properties can be null.
                       SubscriptionItem = subscriptionItem,
                       Subscription = subscription,
                       SubscriptionPayment = subscriptionPayment,
                       Resource = resource,
                       ResourceCategory = resourceCategory,
                       ResourceType = resourceType,
                       Consumer = consumer
                   };
        }

        /// <summary>
        /// Adds one WhereIf per argument, and WhereIf adds its predicate only when the condition is
        /// true: a value for nullable arguments, or a string that is not null, empty or whitespace.
        /// Added predicates combine with AND. For bool? filters only null is skipped, so editable
        /// false keeps only items whose Editable is false. Enum and Guid filters match exactly, and
        /// remindTimeSpan bounds compare the stored long numerically.
        /// </summary>
        protected virtual IQueryable<SubscriptionItem> ApplyFilter(
            IQueryable<SubscriptionItem> query,
            string? filterText,
            string? name,
            Guid? consumerId,
            SubscriptionItemStatus? state,
            SubscriptionConsumingMode? consumingMode,
            DateTime? plannedDateTimeMin,
            DateTime? plannedDateTimeMax,
            DateTime? consumedDateTimeMin,
            DateTime? consumedDateTimeMax,
            long? remindTimeSpanMin,
            long? remindTimeSpanMax,
            DateTime? startTimeMin,
            DateTime? startTimeMax,
            DateTime? endTimeMin,
            DateTime? endTimeMax,
            bool? isAllDayEvent,
            string? location,
            string? description,
            string? group,
            decimal? originalPriceMin,
            decimal? originalPriceMax,
            decimal? priceMin,
            decimal? priceMax,
            string? title,
            string? url,
            string? startTimeStr,
            string? endTimeStr,
            string? classNames,
            bool? editable,
            bool? startEditable,
            bool? durationEditable,
            bool? resourceEditable,
            bool? refundable,
            DateTime? belongDateMin,
            DateTime? belongDateMax,
            DateTime? negativeBelongDateMin,
            DateTime? negativeBelongDateMax,
            decimal? initialPriceMin,
            decimal? initialPriceMax,
            decimal? amountMin,
            decimal? amountMax,
            decimal? refundAmountMin,
            decimal? refundAmountMax,
            decimal? consumedAmountMin,
            decimal? consumedAmountMax,
            SubscriptionItemType? subscriptionItemType,
            DateTime? validDateMin,
            DateTime? validDateMax,
            Guid? subscriptionId,
            Guid? subscriptionPaymentId,
            Guid? resourceId,
            Guid? resourceCategoryId,
            Guid? resourceTypeId)
        {
            // filterText is the only OR filter: it keeps an item when any of Name, Location,
            // Description, Group, Title, Url, StartTimeStr, EndTimeStr or ClassNames contains it.
            // For example, "yoga" matches an item whose Title contains it even if Name does not.
            // The per-column text filters narrow further, and in the database a null column never
            // matches a substring test. All Min/Max pairs are inclusive: priceMin 100 and priceMax
            // 200 keep 100 and 200 but drop 200.01. StartTimeStr and EndTimeStr are only
            // substring-matched, never compared as times.
            return query
                .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Name!.Contains(filterText!) || e.Location!.Contains(filterText!) || e.Description!.Contains(filterText!) || e.Group!.Contains(filterText!) || e.Title!.Contains(filterText!) || e.Url!.Contains(filterText!) || e.StartTimeStr!.Contains(filterText!) || e.EndTimeStr!.Contains(filterText!) || e.ClassNames!.Contains(filterText!))
                .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name!.Contains(name!))
                .WhereIf(consumerId.HasValue, e => e.ConsumerId == consumerId)
                .WhereIf(state.HasValue, e => e.State == state)
                .WhereIf(consumingMode.HasValue, e => e.ConsumingMode == consumingMode)
                .WhereIf(plannedDateTimeMin.HasValue, e => e.PlannedDateTime >= plannedDateTimeMin!.Value)
                .WhereIf(plannedDateTimeMax.HasValue, e => e.PlannedDateTime <= plannedDateTimeMax!.Value)
                .WhereIf(consumedDateTimeMin.HasValue, e => e.ConsumedDateTime >= consumedDateTimeMin!.Value)
                .WhereIf(consumedDateTimeMax.HasValue, e => e.ConsumedDateTime <= consumedDateTimeMax!.Value)
                .WhereIf(remindTimeSpanMin.HasValue, e => e.RemindTimeSpan >= remindTimeSpanMin!.Value)
                .WhereIf(remindTimeSpanMax.HasValue, e => e.RemindTimeSpan <= remindTimeSpanMax!.Value)
                .WhereIf(startTimeMin.HasValue, e => e.StartTime >= startTimeMin!.Value)
                .WhereIf(startTimeMax.HasValue, e => e.StartTime <= startTimeMax!.Value)
                .WhereIf(endTimeMin.HasValue, e => e.EndTime >= endTimeMin!.Value)
                .WhereIf(endTimeMax.HasValue, e => e.EndTime <= endTimeMax!.Value)
                .WhereIf(isAllDayEvent.HasValue, e => e.IsAllDayEvent == isAllDayEvent)
                .WhereIf(!string.IsNullOrWhiteSpace(location), e => e.Location!.Contains(location!))
                .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Description!.Contains(description!))
                .WhereIf(!string.IsNullOrWhiteSpace(group), e => e.Group!.Contains(group!))
                .WhereIf(originalPriceMin.HasValue, e => e.OriginalPrice >= originalPriceMin!.Value)
                .WhereIf(originalPriceMax.HasValue, e => e.OriginalPrice <= originalPriceMax!.Value)
                .WhereIf(priceMin.HasValue, e => e.Price >= priceMin!.Value)
                .WhereIf(priceMax.HasValue, e => e.Price <= priceMax!.Value)
                .WhereIf(!string.IsNullOrWhiteSpace(title), e => e.Title!.Contains(title!))
                .WhereIf(!string.IsNullOrWhiteSpace(url), e => e.Url!.Contains(url!))
                .WhereIf(!string.IsNullOrWhiteSpace(startTimeStr), e => e.StartTimeStr!.Contains(startTimeStr!))
                .WhereIf(!string.IsNullOrWhiteSpace(endTimeStr), e => e.EndTimeStr!.Contains(endTimeStr!))
                .WhereIf(!string.IsNullOrWhiteSpace(classNames), e => e.ClassNames!.Contains(classNames!))
                .WhereIf(editable.HasValue, e => e.Editable == editable)
                .WhereIf(startEditable.HasValue, e => e.StartEditable == startEditable)
                .WhereIf(durationEditable.HasValue, e => e.DurationEditable == durationEditable)
                .WhereIf(resourceEditable.HasValue, e => e.ResourceEditable == resourceEditable)
                .WhereIf(refundable.HasValue, e => e.Refundable == refundable)
                .WhereIf(belongDateMin.HasValue, e => e.BelongDate >= belongDateMin!.Value)
                .WhereIf(belongDateMax.HasValue, e => e.BelongDate <= belongDateMax!.Value)
                .WhereIf(negativeBelongDateMin.HasValue, e => e.NegativeBelongDate >= negativeBelongDateMin!.Value)
                .WhereIf(negativeBelongDateMax.HasValue, e => e.NegativeBelongDate <= negativeBelongDateMax!.Value)
                .WhereIf(initialPriceMin.HasValue, e => e.InitialPrice >= initialPriceMin!.Value)
                .WhereIf(initialPriceMax.HasValue, e => e.InitialPrice <= initialPriceMax!.Value)
                .WhereIf(amountMin.HasValue, e => e.Amount >= amountMin!.Value)
                .WhereIf(amountMax.HasValue, e => e.Amount <= amountMax!.Value)
                .WhereIf(refundAmountMin.HasValue, e => e.RefundAmount >= refundAmountMin!.Value)
                .WhereIf(refundAmountMax.HasValue, e => e.RefundAmount <= refundAmountMax!.Value)
                .WhereIf(consumedAmountMin.HasValue, e => e.ConsumedAmount >= consumedAmountMin!.Value)
                .WhereIf(consumedAmountMax.HasValue, e => e.ConsumedAmount <= consumedAmountMax!.Value)
                .WhereIf(subscriptionItemType.HasValue, e => e.SubscriptionItemType == subscriptionItemType)
                .WhereIf(validDateMin.HasValue, e => e.ValidDate >= validDateMin!.Value)
                .WhereIf(validDateMax.HasValue, e => e.ValidDate <= validDateMax!.Value)
                .WhereIf(subscriptionId.HasValue, e => e.SubscriptionId == subscriptionId)
                .WhereIf(subscriptionPaymentId.HasValue, e => e.SubscriptionPaymentId == subscriptionPaymentId)
                .WhereIf(resourceId.HasValue, e => e.ResourceId == resourceId)
                .WhereIf(resourceCategoryId.HasValue, e => e.ResourceCategoryId == resourceCategoryId)
                .WhereIf(resourceTypeId.HasValue, e => e.ResourceTypeId == resourceTypeId);
        }
    }
}
