/*
 * Provides the database queries for subscriptions on top of the ABP Entity Framework Core
 * repository. Three of the query methods pass the same filter parameters to ApplyFilter, which
 * chains one optional condition per parameter onto the subscription queryable. GetListAsync and
 * GetCountAsync run that filtered query directly. GetListWithNavigationPropertiesAsync and
 * GetWithNavigationPropertiesAsync also pass it through GetQueryForNavigationPropertiesAsync,
 * which adds the related resource, resource type and user. All query building is deferred, so
 * filtering, ordering and paging are translated together into one database query when a list,
 * count or single row is materialized.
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
using Zaltavan.EC.Payments;

namespace Zaltavan.EC.Subscriptions;

/// <summary>
/// Inherits the standard CRUD operations for Subscription keyed by Guid from EfCoreRepository and
/// adds the filtered and joined reads that ISubscriptionRepository requires.
/// </summary>
public class EfCoreSubscriptionRepository : EfCoreRepository<ECDbContext, Subscription, Guid>, ISubscriptionRepository
{
    /// <summary>
    /// The DbContext is not held here; the base class resolves it from the provider per call, so
    /// each query uses the context of the current unit of work.
    /// </summary>
    public EfCoreSubscriptionRepository(IDbContextProvider<ECDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Returns one subscription together with its related entities, and throws instead of returning
    /// null when the id matches no row.
    /// </summary>
    public virtual async Task<SubscriptionWithNavigationProperties> GetWithNavigationPropertiesAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // Filtering by id before the joins are added keeps the id condition on the subscription
        // table, so the joined query reads at most the rows for that one subscription.
        var subscriptions = (await GetQueryableAsync()).Where(e => e.Id == id);
        // GetCancellationToken from the ABP base repository uses the caller's token, or an ambient
        // one when the caller passes the default token.
        var result = await (await GetQueryForNavigationPropertiesAsync(subscriptions))
            .FirstOrDefaultAsync(GetCancellationToken(cancellationToken));
        // FirstOrDefaultAsync yields null both for an unknown id and for an empty table, and both
        // cases end in the same exception.
        if (result == null)
        {
            // Throwing EntityNotFoundException lets ABP report the missing entity in its usual
            // way, and callers never need a null check on the result.
            throw new EntityNotFoundException(typeof(Subscription), id);
        }

        return result;
    }

    /// <summary>
    /// Every filter parameter is optional: null, and for text also an empty or whitespace-only
    /// string, leaves that condition out, so passing no filters returns every subscription, paged.
    /// </summary>
    public virtual async Task<List<SubscriptionWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText,
        string? name,
        string? displayName,
        DateTime? subscriptionBeginDateUtcMin,
        DateTime? subscriptionBeginDateUtcMax,
        DateTime? subscriptionEndDateUtcMin,
        DateTime? subscriptionEndDateUtcMax,
        bool? isInTrialPeriod,
        SubscriptionPaymentType? paymentType,
        SubscriptionStatus? state,
        bool? isActive,
        decimal? amountMin,
        decimal? amountMax,
        decimal? refundedAmountMin,
        decimal? refundedAmountMax,
        string? remark,
        SubscriptionPaymentStatus? paymentState,
        bool? isAllowAmountNotEqual,
        string? amountNotEqualReason,
        decimal? originalPaymentAmountMin,
        decimal? originalPaymentAmountMax,
        decimal? paymentDiscountMin,
        decimal? paymentDiscountMax,
        decimal? actualPaymentAmountMin,
        decimal? actualPaymentAmountMax,
        decimal? pendingRefundAmountMin,
        decimal? pendingRefundAmountMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? currency,
        SubscriptionType? subscriptionType,
        int? countMin,
        int? countMax,
        int? remainingCountMin,
        int? remainingCountMax,
        Guid? resourceId,
        Guid? resourceTypeId,
        Guid? appUserId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Filters are applied to the bare subscription queryable before the joins, so they can
        // only test Subscription columns and never the joined entities.
        var subscriptions = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, subscriptionBeginDateUtcMin, subscriptionBeginDateUtcMax, subscriptionEndDateUtcMin, subscriptionEndDateUtcMax, isInTrialPeriod, paymentType, state, isActive, amountMin, amountMax, refundedAmountMin, refundedAmountMax, remark, paymentState, isAllowAmountNotEqual, amountNotEqualReason, originalPaymentAmountMin, originalPaymentAmountMax, paymentDiscountMin, paymentDiscountMax, actualPaymentAmountMin, actualPaymentAmountMax, pendingRefundAmountMin, pendingRefundAmountMax, completionTimeMin, completionTimeMax, canceledTimeMin, canceledTimeMax, currency, subscriptionType, countMin, countMax, remainingCountMin, remainingCountMax, resourceId, resourceTypeId, appUserId);
        // The joins keep every filtered subscription, so the filtered row set is not reduced
        // further here.
        var query = await GetQueryForNavigationPropertiesAsync(subscriptions);
        // Dynamic LINQ parses the sorting string against SubscriptionWithNavigationProperties, the
        // element type of this query, so a string that works for GetListAsync may not resolve
        // here, and the default is requested with the flag set to true.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionConsts.GetDefaultSorting(true) : sorting);
        // PageBy skips and then takes after the ordering, which keeps the pages stable; for
        // example skipCount 20 with maxResultCount 10 returns rows 21 to 30 of the sorted result,
        // and the int.MaxValue default returns all remaining rows.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// Same filtering, sorting and paging as the navigation-property list, but returns plain
    /// Subscription entities without the joins.
    /// </summary>
    public virtual async Task<List<Subscription>> GetListAsync(
        string? filterText,
        string? name,
        string? displayName,
        DateTime? subscriptionBeginDateUtcMin,
        DateTime? subscriptionBeginDateUtcMax,
        DateTime? subscriptionEndDateUtcMin,
        DateTime? subscriptionEndDateUtcMax,
        bool? isInTrialPeriod,
        SubscriptionPaymentType? paymentType,
        SubscriptionStatus? state,
        bool? isActive,
        decimal? amountMin,
        decimal? amountMax,
        decimal? refundedAmountMin,
        decimal? refundedAmountMax,
        string? remark,
        SubscriptionPaymentStatus? paymentState,
        bool? isAllowAmountNotEqual,
        string? amountNotEqualReason,
        decimal? originalPaymentAmountMin,
        decimal? originalPaymentAmountMax,
        decimal? paymentDiscountMin,
        decimal? paymentDiscountMax,
        decimal? actualPaymentAmountMin,
        decimal? actualPaymentAmountMax,
        decimal? pendingRefundAmountMin,
        decimal? pendingRefundAmountMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? currency,
        SubscriptionType? subscriptionType,
        int? countMin,
        int? countMax,
        int? remainingCountMin,
        int? remainingCountMax,
        Guid? resourceId,
        Guid? resourceTypeId,
        Guid? appUserId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // The filter call is identical to the one in the other list and count methods, so the same
        // parameters select the same subscriptions in every method.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, subscriptionBeginDateUtcMin, subscriptionBeginDateUtcMax, subscriptionEndDateUtcMin, subscriptionEndDateUtcMax, isInTrialPeriod, paymentType, state, isActive, amountMin, amountMax, refundedAmountMin, refundedAmountMax, remark, paymentState, isAllowAmountNotEqual, amountNotEqualReason, originalPaymentAmountMin, originalPaymentAmountMax, paymentDiscountMin, paymentDiscountMax, actualPaymentAmountMin, actualPaymentAmountMax, pendingRefundAmountMin, pendingRefundAmountMax, completionTimeMin, completionTimeMax, canceledTimeMin, canceledTimeMax, currency, subscriptionType, countMin, countMax, remainingCountMin, remainingCountMax, resourceId, resourceTypeId, appUserId);
        // Here the sorting string is parsed against Subscription itself, and the default comes
        // from GetDefaultSorting with the flag set to false.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionConsts.GetDefaultSorting(false) : sorting);
        // Sorting must come before paging; otherwise Skip and Take would run over rows in no
        // defined order and pages could overlap or miss rows.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// Gives the total that matches the filters, ignoring paging, so it can be paired with a paged
    /// list built from the same parameters.
    /// </summary>
    public virtual async Task<long> GetCountAsync(
        string? filterText,
        string? name,
        string? displayName,
        DateTime? subscriptionBeginDateUtcMin,
        DateTime? subscriptionBeginDateUtcMax,
        DateTime? subscriptionEndDateUtcMin,
        DateTime? subscriptionEndDateUtcMax,
        bool? isInTrialPeriod,
        SubscriptionPaymentType? paymentType,
        SubscriptionStatus? state,
        bool? isActive,
        decimal? amountMin,
        decimal? amountMax,
        decimal? refundedAmountMin,
        decimal? refundedAmountMax,
        string? remark,
        SubscriptionPaymentStatus? paymentState,
        bool? isAllowAmountNotEqual,
        string? amountNotEqualReason,
        decimal? originalPaymentAmountMin,
        decimal? originalPaymentAmountMax,
        decimal? paymentDiscountMin,
        decimal? paymentDiscountMax,
        decimal? actualPaymentAmountMin,
        decimal? actualPaymentAmountMax,
        decimal? pendingRefundAmountMin,
        decimal? pendingRefundAmountMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? currency,
        SubscriptionType? subscriptionType,
        int? countMin,
        int? countMax,
        int? remainingCountMin,
        int? remainingCountMax,
        Guid? resourceId,
        Guid? resourceTypeId,
        Guid? appUserId,
        CancellationToken cancellationToken = default)
    {
        // No joins or ordering are added, because the count depends only on which subscriptions
        // pass the filters.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, subscriptionBeginDateUtcMin, subscriptionBeginDateUtcMax, subscriptionEndDateUtcMin, subscriptionEndDateUtcMax, isInTrialPeriod, paymentType, state, isActive, amountMin, amountMax, refundedAmountMin, refundedAmountMax, remark, paymentState, isAllowAmountNotEqual, amountNotEqualReason, originalPaymentAmountMin, originalPaymentAmountMax, paymentDiscountMin, paymentDiscountMax, actualPaymentAmountMin, actualPaymentAmountMax, pendingRefundAmountMin, pendingRefundAmountMax, completionTimeMin, completionTimeMax, canceledTimeMin, canceledTimeMax, currency, subscriptionType, countMin, countMax, remainingCountMin, remainingCountMax, resourceId, resourceTypeId, appUserId);
        // LongCountAsync runs a COUNT in the database and returns a long, so the total is not
        // limited to the int range.
        return await query.LongCountAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>Left-joins each subscription with its resource, resource type and user.</summary>
    protected virtual async Task<IQueryable<SubscriptionWithNavigationProperties>> GetQueryForNavigationPropertiesAsync(
        IQueryable<Subscription> subscriptions)
    {
        // The related sets are read from the same DbContext as the subscription queryable, which
        // lets EF Core translate the whole expression into one SQL statement with joins.
        var dbContext = await GetDbContextAsync();
        // The result is only a composed query, and nothing runs until the caller adds ordering or
        // paging and materializes it; DefaultIfEmpty turns each join into an outer join, so a
        // subscription with no matching row still appears, with null in that slot.
        return from subscription in subscriptions
               join resource in dbContext.Resources on subscription.ResourceId equals resource.Id into resources
               from resource in resources.DefaultIfEmpty()
               join resourceType in dbContext.ResourceTypes on subscription.ResourceTypeId equals (Guid?)resourceType.Id into resourceTypes
               from resourceType in resourceTypes.DefaultIfEmpty()
               join appUser in dbContext.Users on subscription.AppUserId equals appUser.Id into appUsers
               from appUser in appUsers.DefaultIfEmpty()
               select new SubscriptionWithNavigationProperties
               {
                   // The tracked Subscription entity is placed in the result as is, next to the
                   // joined entities, rather than being copied into a flat row.
                   Subscription = subscription,
                   Resource = resource,
                   ResourceType = resourceType,
                   AppUser = appUser
               };
    }

    /// <summary>
    /// Builds the shared WHERE clause. Each WhereIf adds its predicate only when its condition is
    /// true, and all added predicates are combined with AND, so each extra filter can only narrow
    /// the result.
    /// </summary>
    protected virtual IQueryable<Subscription> ApplyFilter(
        IQueryable<Subscription> query,
        string? filterText,
        string? name,
        string? displayName,
        DateTime? subscriptionBeginDateUtcMin,
        DateTime? subscriptionBeginDateUtcMax,
        DateTime? subscriptionEndDateUtcMin,
        DateTime? subscriptionEndDateUtcMax,
        bool? isInTrialPeriod,
        SubscriptionPaymentType? paymentType,
        SubscriptionStatus? state,
        bool? isActive,
        decimal? amountMin,
        decimal? amountMax,
        decimal? refundedAmountMin,
        decimal? refundedAmountMax,
        string? remark,
        SubscriptionPaymentStatus? paymentState,
        bool? isAllowAmountNotEqual,
        string? amountNotEqualReason,
        decimal? originalPaymentAmountMin,
        decimal? originalPaymentAmountMax,
        decimal? paymentDiscountMin,
        decimal? paymentDiscountMax,
        decimal? actualPaymentAmountMin,
        decimal? actualPaymentAmountMax,
        decimal? pendingRefundAmountMin,
        decimal? pendingRefundAmountMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? currency,
        SubscriptionType? subscriptionType,
        int? countMin,
        int? countMax,
        int? remainingCountMin,
        int? remainingCountMax,
        Guid? resourceId,
        Guid? resourceTypeId,
        Guid? appUserId)
    {
        // The free-text filter ORs a substring match over five text columns, while the named text
        // filters each match only their own column. Contains becomes SQL LIKE, so case sensitivity
        // follows the database collation. Min and max bounds are inclusive and independent:
        // amountMin 10 with amountMax 20 keeps 10, 15 and 20, and a min above its max returns
        // nothing. For the three id filters, Guid.Empty counts as no filter, the same as null.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e =>
                (e.Name != null && e.Name.Contains(filterText!)) ||
                (e.DisplayName != null && e.DisplayName.Contains(filterText!)) ||
                (e.Remark != null && e.Remark.Contains(filterText!)) ||
                (e.AmountNotEqualReason != null && e.AmountNotEqualReason.Contains(filterText!)) ||
                (e.Currency != null && e.Currency.Contains(filterText!)))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name != null && e.Name.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(displayName), e => e.DisplayName != null && e.DisplayName.Contains(displayName!))
            .WhereIf(subscriptionBeginDateUtcMin.HasValue, e => e.SubscriptionBeginDateUtc >= subscriptionBeginDateUtcMin)
            .WhereIf(subscriptionBeginDateUtcMax.HasValue, e => e.SubscriptionBeginDateUtc <= subscriptionBeginDateUtcMax)
            .WhereIf(subscriptionEndDateUtcMin.HasValue, e => e.SubscriptionEndDateUtc >= subscriptionEndDateUtcMin)
            .WhereIf(subscriptionEndDateUtcMax.HasValue, e => e.SubscriptionEndDateUtc <= subscriptionEndDateUtcMax)
            .WhereIf(isInTrialPeriod.HasValue, e => e.IsInTrialPeriod == isInTrialPeriod)
            .WhereIf(paymentType.HasValue, e => e.PaymentType == paymentType)
            .WhereIf(state.HasValue, e => e.State == state)
            .WhereIf(isActive.HasValue, e => e.IsActive == isActive)
            .WhereIf(amountMin.HasValue, e => e.Amount >= amountMin)
            .WhereIf(amountMax.HasValue, e => e.Amount <= amountMax)
            .WhereIf(refundedAmountMin.HasValue, e => e.RefundedAmount >= refundedAmountMin)
            .WhereIf(refundedAmountMax.HasValue, e => e.RefundedAmount <= refundedAmountMax)
            .WhereIf(!string.IsNullOrWhiteSpace(remark), e => e.Remark != null && e.Remark.Contains(remark!))
            .WhereIf(paymentState.HasValue, e => e.PaymentState == paymentState)
            .WhereIf(isAllowAmountNotEqual.HasValue, e => e.IsAllowAmountNotEqual == isAllowAmountNotEqual)
            .WhereIf(!string.IsNullOrWhiteSpace(amountNotEqualReason), e => e.AmountNotEqualReason != null && e.AmountNotEqualReason.Contains(amountNotEqualReason!))
            .WhereIf(originalPaymentAmountMin.HasValue, e => e.OriginalPaymentAmount >= originalPaymentAmountMin)
            .WhereIf(originalPaymentAmountMax.HasValue, e => e.OriginalPaymentAmount <= originalPaymentAmountMax)
            .WhereIf(paymentDiscountMin.HasValue, e => e.PaymentDiscount >= paymentDiscountMin)
            .WhereIf(paymentDiscountMax.HasValue, e => e.PaymentDiscount <= paymentDiscountMax)
            .WhereIf(actualPaymentAmountMin.HasValue, e => e.ActualPaymentAmount >= actualPaymentAmountMin)
            .WhereIf(actualPaymentAmountMax.HasValue, e => e.ActualPaymentAmount <= actualPaymentAmountMax)
            .WhereIf(pendingRefundAmountMin.HasValue, e => e.PendingRefundAmount >= pendingRefundAmountMin)
            .WhereIf(pendingRefundAmountMax.HasValue, e => e.PendingRefundAmount <= pendingRefundAmountMax)
            .WhereIf(completionTimeMin.HasValue, e => e.CompletionTime >= completionTimeMin)
            .WhereIf(completionTimeMax.HasValue, e => e.CompletionTime <= completionTimeMax)
            .WhereIf(canceledTimeMin.HasValue, e => e.CanceledTime >= canceledTimeMin)
            .WhereIf(canceledTimeMax.HasValue, e => e.CanceledTime <= canceledTimeMax)
            .WhereIf(!string.IsNullOrWhiteSpace(currency), e => e.Currency != null && e.Currency.Contains(currency!))
            .WhereIf(subscriptionType.HasValue, e => e.SubscriptionType == subscriptionType)
            .WhereIf(countMin.HasValue, e => e.Count >= countMin)
            .WhereIf(countMax.HasValue, e => e.Count <= countMax)
            .WhereIf(remainingCountMin.HasValue, e => e.RemainingCount >= remainingCountMin)
            .WhereIf(remainingCountMax.HasValue, e => e.RemainingCount <= remainingCountMax)
            .WhereIf(resourceId.HasValue && resourceId != Guid.Empty, e => e.ResourceId == resourceId)
            .WhereIf(resourceTypeId.HasValue && resourceTypeId != Guid.Empty, e => e.ResourceTypeId == resourceTypeId)
            .WhereIf(appUserId.HasValue && appUserId != Guid.Empty, e => e.AppUserId == appUserId);
    }
}
