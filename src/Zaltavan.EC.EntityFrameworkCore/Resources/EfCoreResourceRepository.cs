/*
 * Queries resources through the EF Core context, either as bare Resource rows or joined with their
 * resource type, category and measure unit. Every list and count method sends its criteria through
 * ApplyFilter on the Resource table before any join, so the joined list, the plain list and the
 * count agree on which resources match when given the same arguments. The joined path builds a
 * projection in GetQueryForNavigationPropertiesAsync and then sorts and pages that projection. The
 * plain path sorts and pages Resource directly. Nothing is loaded until the final ToListAsync,
 * FirstOrDefaultAsync or LongCountAsync call.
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
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Resources;

/// <summary>
/// Extends the ABP repository for Resource keyed by Guid with criteria queries over a long list of
/// optional filters. Each public method must pass these filters to ApplyFilter in the same order.
/// </summary>
public class EfCoreResourceRepository : EfCoreRepository<ECDbContext, Resource, Guid>, IResourceRepository
{
    /// <summary>
    /// Hands the context provider to the base repository, which supplies the ECDbContext used by
    /// GetQueryableAsync and GetDbContextAsync.
    /// </summary>
    public EfCoreResourceRepository(IDbContextProvider<ECDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Loads one resource by Id together with its related entities in a single query.
    /// </summary>
    public virtual async Task<ResourceWithNavigationProperties> GetWithNavigationPropertiesAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // Narrowing to the Id before joining means the joins work on at most one resource row.
        var resources = (await GetQueryableAsync()).Where(e => e.Id == id);
        // The left joins match each related table on its Id, so the resource row still comes back
        // when it has no type, category or measure unit. Those members are then null.
        var result = await (await GetQueryForNavigationPropertiesAsync(resources))
            .FirstOrDefaultAsync(GetCancellationToken(cancellationToken));
        // A missing resource is reported as ABP's EntityNotFoundException, carrying the entity
        // type and Id, instead of returning null.
        if (result == null)
        {
            throw new EntityNotFoundException(typeof(Resource), id);
        }

        // The returned projection always has a non-null Resource member.
        return result;
    }

    /// <summary>
    /// Returns a page of resources with their related entities. Each null bound, null flag or blank
    /// text leaves its criterion out, and every range bound is inclusive.
    /// </summary>
    public virtual async Task<List<ResourceWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        decimal? priceMin,
        decimal? priceMax,
        decimal? annualPriceMin,
        decimal? annualPriceMax,
        decimal? monthlyPriceMin,
        decimal? monthlyPriceMax,
        decimal? dailyPriceMin,
        decimal? dailyPriceMax,
        decimal? weeklyPriceMin,
        decimal? weeklyPriceMax,
        decimal? hourlyPriceMin,
        decimal? hourlyPriceMax,
        decimal? periodicPriceMin,
        decimal? periodicPriceMax,
        int? priceAllowedResourceQuantityMin,
        int? priceAllowedResourceQuantityMax,
        Guid? expiringResourceId,
        int? trialDayCountMin,
        int? trialDayCountMax,
        int? waitingDayAfterExpireMin,
        int? waitingDayAfterExpireMax,
        int? oneTimeSubscriptionDefaultDayCountMin,
        int? oneTimeSubscriptionDefaultDayCountMax,
        string? description,
        bool? isCheckSubscriptionPaymentTotalEnabled,
        int? displayOrderMin,
        int? displayOrderMax,
        int? periodicDayCountMin,
        int? periodicDayCountMax,
        int? hourlyHourCountMin,
        int? hourlyHourCountMax,
        DateTime? defaultResourceBeginDateMin,
        DateTime? defaultResourceBeginDateMax,
        SubscriptionType? subscriptionType,
        bool? isActive,
        Guid? resourceTypeId,
        Guid? resourceCategoryId,
        Guid? measureUnitId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Filtering runs on Resource before the joins, so the criteria can only test Resource
        // members, not fields of the joined entities.
        var resources = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, alias, priceMin, priceMax, annualPriceMin, annualPriceMax, monthlyPriceMin, monthlyPriceMax, dailyPriceMin, dailyPriceMax, weeklyPriceMin, weeklyPriceMax, hourlyPriceMin, hourlyPriceMax, periodicPriceMin, periodicPriceMax, priceAllowedResourceQuantityMin, priceAllowedResourceQuantityMax, expiringResourceId, trialDayCountMin, trialDayCountMax, waitingDayAfterExpireMin, waitingDayAfterExpireMax, oneTimeSubscriptionDefaultDayCountMin, oneTimeSubscriptionDefaultDayCountMax, description, isCheckSubscriptionPaymentTotalEnabled, displayOrderMin, displayOrderMax, periodicDayCountMin, periodicDayCountMax, hourlyHourCountMin, hourlyHourCountMax, defaultResourceBeginDateMin, defaultResourceBeginDateMax, subscriptionType, isActive, resourceTypeId, resourceCategoryId, measureUnitId);
        // The query is still deferred, and the joins become part of the same SQL statement.
        var query = await GetQueryForNavigationPropertiesAsync(resources);
        // Sorting happens after the projection, so a caller's sorting string must name members of
        // ResourceWithNavigationProperties. The default is requested with true here and with false
        // in GetListAsync, matching the two query shapes.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? ResourceConsts.GetDefaultSorting(true) : sorting);
        // Paging runs last, on the sorted projection. With the defaults of skipCount 0 and
        // maxResultCount int.MaxValue, every matching row comes back.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// Takes the same criteria as the joined list but returns bare Resource entities, with no
    /// joins.
    /// </summary>
    public virtual async Task<List<Resource>> GetListAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        decimal? priceMin,
        decimal? priceMax,
        decimal? annualPriceMin,
        decimal? annualPriceMax,
        decimal? monthlyPriceMin,
        decimal? monthlyPriceMax,
        decimal? dailyPriceMin,
        decimal? dailyPriceMax,
        decimal? weeklyPriceMin,
        decimal? weeklyPriceMax,
        decimal? hourlyPriceMin,
        decimal? hourlyPriceMax,
        decimal? periodicPriceMin,
        decimal? periodicPriceMax,
        int? priceAllowedResourceQuantityMin,
        int? priceAllowedResourceQuantityMax,
        Guid? expiringResourceId,
        int? trialDayCountMin,
        int? trialDayCountMax,
        int? waitingDayAfterExpireMin,
        int? waitingDayAfterExpireMax,
        int? oneTimeSubscriptionDefaultDayCountMin,
        int? oneTimeSubscriptionDefaultDayCountMax,
        string? description,
        bool? isCheckSubscriptionPaymentTotalEnabled,
        int? displayOrderMin,
        int? displayOrderMax,
        int? periodicDayCountMin,
        int? periodicDayCountMax,
        int? hourlyHourCountMin,
        int? hourlyHourCountMax,
        DateTime? defaultResourceBeginDateMin,
        DateTime? defaultResourceBeginDateMax,
        SubscriptionType? subscriptionType,
        bool? isActive,
        Guid? resourceTypeId,
        Guid? resourceCategoryId,
        Guid? measureUnitId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // The arguments follow ApplyFilter's order exactly. Swapping two parameters of the same
        // type, such as a Min and a Max, would still compile and would change the query.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, alias, priceMin, priceMax, annualPriceMin, annualPriceMax, monthlyPriceMin, monthlyPriceMax, dailyPriceMin, dailyPriceMax, weeklyPriceMin, weeklyPriceMax, hourlyPriceMin, hourlyPriceMax, periodicPriceMin, periodicPriceMax, priceAllowedResourceQuantityMin, priceAllowedResourceQuantityMax, expiringResourceId, trialDayCountMin, trialDayCountMax, waitingDayAfterExpireMin, waitingDayAfterExpireMax, oneTimeSubscriptionDefaultDayCountMin, oneTimeSubscriptionDefaultDayCountMax, description, isCheckSubscriptionPaymentTotalEnabled, displayOrderMin, displayOrderMax, periodicDayCountMin, periodicDayCountMax, hourlyHourCountMin, hourlyHourCountMax, defaultResourceBeginDateMin, defaultResourceBeginDateMax, subscriptionType, isActive, resourceTypeId, resourceCategoryId, measureUnitId);
        // Sorting here names Resource members directly, so the default comes from ResourceConsts
        // with false.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? ResourceConsts.GetDefaultSorting(false) : sorting);
        // Example: skipCount 40 and maxResultCount 20 return positions 41 to 60 of the sorted
        // matches.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// Counts the resources that match the criteria. It takes no sorting or paging parameters, so
    /// it can size the pages returned by either list method.
    /// </summary>
    public virtual async Task<long> GetCountAsync(
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        decimal? priceMin,
        decimal? priceMax,
        decimal? annualPriceMin,
        decimal? annualPriceMax,
        decimal? monthlyPriceMin,
        decimal? monthlyPriceMax,
        decimal? dailyPriceMin,
        decimal? dailyPriceMax,
        decimal? weeklyPriceMin,
        decimal? weeklyPriceMax,
        decimal? hourlyPriceMin,
        decimal? hourlyPriceMax,
        decimal? periodicPriceMin,
        decimal? periodicPriceMax,
        int? priceAllowedResourceQuantityMin,
        int? priceAllowedResourceQuantityMax,
        Guid? expiringResourceId,
        int? trialDayCountMin,
        int? trialDayCountMax,
        int? waitingDayAfterExpireMin,
        int? waitingDayAfterExpireMax,
        int? oneTimeSubscriptionDefaultDayCountMin,
        int? oneTimeSubscriptionDefaultDayCountMax,
        string? description,
        bool? isCheckSubscriptionPaymentTotalEnabled,
        int? displayOrderMin,
        int? displayOrderMax,
        int? periodicDayCountMin,
        int? periodicDayCountMax,
        int? hourlyHourCountMin,
        int? hourlyHourCountMax,
        DateTime? defaultResourceBeginDateMin,
        DateTime? defaultResourceBeginDateMax,
        SubscriptionType? subscriptionType,
        bool? isActive,
        Guid? resourceTypeId,
        Guid? resourceCategoryId,
        Guid? measureUnitId,
        CancellationToken cancellationToken = default)
    {
        // Uses the same ApplyFilter as both list methods, so the count equals the number of rows
        // they would return unpaged. No join is needed, because the left joins on Id neither add
        // nor drop resource rows.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, name, displayName, alias, priceMin, priceMax, annualPriceMin, annualPriceMax, monthlyPriceMin, monthlyPriceMax, dailyPriceMin, dailyPriceMax, weeklyPriceMin, weeklyPriceMax, hourlyPriceMin, hourlyPriceMax, periodicPriceMin, periodicPriceMax, priceAllowedResourceQuantityMin, priceAllowedResourceQuantityMax, expiringResourceId, trialDayCountMin, trialDayCountMax, waitingDayAfterExpireMin, waitingDayAfterExpireMax, oneTimeSubscriptionDefaultDayCountMin, oneTimeSubscriptionDefaultDayCountMax, description, isCheckSubscriptionPaymentTotalEnabled, displayOrderMin, displayOrderMax, periodicDayCountMin, periodicDayCountMax, hourlyHourCountMin, hourlyHourCountMax, defaultResourceBeginDateMin, defaultResourceBeginDateMax, subscriptionType, isActive, resourceTypeId, resourceCategoryId, measureUnitId);
        // LongCountAsync runs the count in the database and returns a long.
        return await query.LongCountAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>Left-joins each resource with its type, category and measure unit.</summary>
    protected virtual async Task<IQueryable<ResourceWithNavigationProperties>> GetQueryForNavigationPropertiesAsync(
        IQueryable<Resource> resources)
    {
        // The context is fetched on each call to reach the ResourceTypes, ResourceCategories and
        // MeasureUnits sets.
        var dbContext = await GetDbContextAsync();
        // Each join into a group followed by DefaultIfEmpty forms a left outer join, so resources
        // without a matching type, category or measure unit are kept with null members rather than
        // dropped. The Guid? casts on the category and measure unit keys match the nullable
        // foreign keys on Resource, while the type key is joined without a cast.
        return from resource in resources
               join resourceType in dbContext.ResourceTypes on resource.ResourceTypeId equals resourceType.Id into resourceTypes
               from resourceType in resourceTypes.DefaultIfEmpty()
               join resourceCategory in dbContext.ResourceCategories on resource.ResourceCategoryId equals (Guid?)resourceCategory.Id into resourceCategories
               from resourceCategory in resourceCategories.DefaultIfEmpty()
               join measureUnit in dbContext.MeasureUnits on resource.MeasureUnitId equals (Guid?)measureUnit.Id into measureUnits
               from measureUnit in measureUnits.DefaultIfEmpty()
               select new ResourceWithNavigationProperties
               {
                   // Resource is always set, and each of the three related members may be null.
                   Resource = resource,
                   ResourceType = resourceType,
                   ResourceCategory = resourceCategory,
                   MeasureUnit = measureUnit
               };
    }

    /// <summary>
    /// Adds one condition per supplied criterion, all combined with AND. The parameter order is
    /// shared with every caller.
    /// </summary>
    protected virtual IQueryable<Resource> ApplyFilter(
        IQueryable<Resource> query,
        string? filterText,
        string? name,
        string? displayName,
        string? alias,
        decimal? priceMin,
        decimal? priceMax,
        decimal? annualPriceMin,
        decimal? annualPriceMax,
        decimal? monthlyPriceMin,
        decimal? monthlyPriceMax,
        decimal? dailyPriceMin,
        decimal? dailyPriceMax,
        decimal? weeklyPriceMin,
        decimal? weeklyPriceMax,
        decimal? hourlyPriceMin,
        decimal? hourlyPriceMax,
        decimal? periodicPriceMin,
        decimal? periodicPriceMax,
        int? priceAllowedResourceQuantityMin,
        int? priceAllowedResourceQuantityMax,
        Guid? expiringResourceId,
        int? trialDayCountMin,
        int? trialDayCountMax,
        int? waitingDayAfterExpireMin,
        int? waitingDayAfterExpireMax,
        int? oneTimeSubscriptionDefaultDayCountMin,
        int? oneTimeSubscriptionDefaultDayCountMax,
        string? description,
        bool? isCheckSubscriptionPaymentTotalEnabled,
        int? displayOrderMin,
        int? displayOrderMax,
        int? periodicDayCountMin,
        int? periodicDayCountMax,
        int? hourlyHourCountMin,
        int? hourlyHourCountMax,
        DateTime? defaultResourceBeginDateMin,
        DateTime? defaultResourceBeginDateMax,
        SubscriptionType? subscriptionType,
        bool? isActive,
        Guid? resourceTypeId,
        Guid? resourceCategoryId,
        Guid? measureUnitId)
    {
        // WhereIf includes a predicate only when its condition is true, so null numbers, flags and
        // dates, and null or whitespace text, impose nothing. filterText is the one OR test: it
        // passes when Name, DisplayName, Alias or Description contains it. name, displayName,
        // alias and description each add their own contains test. Every Min and Max is inclusive,
        // so priceMin 10 with priceMax 10 keeps only a Price of exactly 10. The four Guid criteria
        // treat Guid.Empty like null. Booleans and subscriptionType match by equality, so isActive
        // false keeps inactive resources.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e =>
                (e.Name != null && e.Name.Contains(filterText!)) ||
                (e.DisplayName != null && e.DisplayName.Contains(filterText!)) ||
                (e.Alias != null && e.Alias.Contains(filterText!)) ||
                (e.Description != null && e.Description.Contains(filterText!)))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name != null && e.Name.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(displayName), e => e.DisplayName != null && e.DisplayName.Contains(displayName!))
            .WhereIf(!string.IsNullOrWhiteSpace(alias), e => e.Alias != null && e.Alias.Contains(alias!))
            .WhereIf(priceMin.HasValue, e => e.Price >= priceMin)
            .WhereIf(priceMax.HasValue, e => e.Price <= priceMax)
            .WhereIf(annualPriceMin.HasValue, e => e.AnnualPrice >= annualPriceMin)
            .WhereIf(annualPriceMax.HasValue, e => e.AnnualPrice <= annualPriceMax)
            .WhereIf(monthlyPriceMin.HasValue, e => e.MonthlyPrice >= monthlyPriceMin)
            .WhereIf(monthlyPriceMax.HasValue, e => e.MonthlyPrice <= monthlyPriceMax)
            .WhereIf(dailyPriceMin.HasValue, e => e.DailyPrice >= dailyPriceMin)
            .WhereIf(dailyPriceMax.HasValue, e => e.DailyPrice <= dailyPriceMax)
            .WhereIf(weeklyPriceMin.HasValue, e => e.WeeklyPrice >= weeklyPriceMin)
            .WhereIf(weeklyPriceMax.HasValue, e => e.WeeklyPrice <= weeklyPriceMax)
            .WhereIf(hourlyPriceMin.HasValue, e => e.HourlyPrice >= hourlyPriceMin)
            .WhereIf(hourlyPriceMax.HasValue, e => e.HourlyPrice <= hourlyPriceMax)
            .WhereIf(periodicPriceMin.HasValue, e => e.PeriodicPrice >= periodicPriceMin)
            .WhereIf(periodicPriceMax.HasValue, e => e.PeriodicPrice <= periodicPriceMax)
            .WhereIf(priceAllowedResourceQuantityMin.HasValue, e => e.PriceAllowedResourceQuantity >= priceAllowedResourceQuantityMin)
            .WhereIf(priceAllowedResourceQuantityMax.HasValue, e => e.PriceAllowedResourceQuantity <= priceAllowedResourceQuantityMax)
            .WhereIf(expiringResourceId.HasValue && expiringResourceId != Guid.Empty, e => e.ExpiringResourceId == expiringResourceId)
            .WhereIf(trialDayCountMin.HasValue, e => e.TrialDayCount >= trialDayCountMin)
            .WhereIf(trialDayCountMax.HasValue, e => e.TrialDayCount <= trialDayCountMax)
            .WhereIf(waitingDayAfterExpireMin.HasValue, e => e.WaitingDayAfterExpire >= waitingDayAfterExpireMin)
            .WhereIf(waitingDayAfterExpireMax.HasValue, e => e.WaitingDayAfterExpire <= waitingDayAfterExpireMax)
            .WhereIf(oneTimeSubscriptionDefaultDayCountMin.HasValue, e => e.OneTimeSubscriptionDefaultDayCount >= oneTimeSubscriptionDefaultDayCountMin)
            .WhereIf(oneTimeSubscriptionDefaultDayCountMax.HasValue, e => e.OneTimeSubscriptionDefaultDayCount <= oneTimeSubscriptionDefaultDayCountMax)
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Description != null && e.Description.Contains(description!))
            .WhereIf(isCheckSubscriptionPaymentTotalEnabled.HasValue, e => e.IsCheckSubscriptionPaymentTotalEnabled == isCheckSubscriptionPaymentTotalEnabled)
            .WhereIf(displayOrderMin.HasValue, e => e.DisplayOrder >= displayOrderMin)
            .WhereIf(displayOrderMax.HasValue, e => e.DisplayOrder <= displayOrderMax)
            .WhereIf(periodicDayCountMin.HasValue, e => e.PeriodicDayCount >= periodicDayCountMin)
            .WhereIf(periodicDayCountMax.HasValue, e => e.PeriodicDayCount <= periodicDayCountMax)
            .WhereIf(hourlyHourCountMin.HasValue, e => e.HourlyHourCount >= hourlyHourCountMin)
            .WhereIf(hourlyHourCountMax.HasValue, e => e.HourlyHourCount <= hourlyHourCountMax)
            .WhereIf(defaultResourceBeginDateMin.HasValue, e => e.DefaultResourceBeginDate >= defaultResourceBeginDateMin)
            .WhereIf(defaultResourceBeginDateMax.HasValue, e => e.DefaultResourceBeginDate <= defaultResourceBeginDateMax)
            .WhereIf(subscriptionType.HasValue, e => e.SubscriptionType == subscriptionType)
            .WhereIf(isActive.HasValue, e => e.IsActive == isActive)
            .WhereIf(resourceTypeId.HasValue && resourceTypeId != Guid.Empty, e => e.ResourceTypeId == resourceTypeId)
            .WhereIf(resourceCategoryId.HasValue && resourceCategoryId != Guid.Empty, e => e.ResourceCategoryId == resourceCategoryId)
            .WhereIf(measureUnitId.HasValue && measureUnitId != Guid.Empty, e => e.MeasureUnitId == measureUnitId);
    }
}
