/*
 * Paged and sorted query for resources, inheriting skip, take and sorting from
 * PagedAndSortedResultRequestDto. Text fields and flags filter by value, and Min/Max pairs bound
 * the numeric and date ranges. The three ids at the end narrow the list to one resource type,
 * category or measure unit.
 */
using System;
using Volo.Abp.Application.Dtos;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Resources;

public class GetResourcesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }

    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Alias { get; set; }

    public decimal? PriceMin { get; set; }

    public decimal? PriceMax { get; set; }

    public decimal? AnnualPriceMin { get; set; }

    public decimal? AnnualPriceMax { get; set; }

    public decimal? MonthlyPriceMin { get; set; }

    public decimal? MonthlyPriceMax { get; set; }

    public decimal? DailyPriceMin { get; set; }

    public decimal? DailyPriceMax { get; set; }

    public decimal? WeeklyPriceMin { get; set; }

    public decimal? WeeklyPriceMax { get; set; }

    public decimal? HourlyPriceMin { get; set; }

    public decimal? HourlyPriceMax { get; set; }

    public decimal? PeriodicPriceMin { get; set; }

    public decimal? PeriodicPriceMax { get; set; }

    public int? PriceAllowedResourceQuantityMin { get; set; }

    public int? PriceAllowedResourceQuantityMax { get; set; }

    /// <summary>
    /// A single resource id, not a range.
    /// </summary>
    public Guid? ExpiringResourceId { get; set; }

    public int? TrialDayCountMin { get; set; }

    public int? TrialDayCountMax { get; set; }

    public int? WaitingDayAfterExpireMin { get; set; }

    public int? WaitingDayAfterExpireMax { get; set; }

    public int? OneTimeSubscriptionDefaultDayCountMin { get; set; }

    public int? OneTimeSubscriptionDefaultDayCountMax { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Nullable so that unset differs from false.
    /// </summary>
    public bool? IsCheckSubscriptionPaymentTotalEnabled { get; set; }

    public int? DisplayOrderMin { get; set; }

    public int? DisplayOrderMax { get; set; }

    public int? PeriodicDayCountMin { get; set; }

    public int? PeriodicDayCountMax { get; set; }

    public int? HourlyHourCountMin { get; set; }

    public int? HourlyHourCountMax { get; set; }

    /// <summary>
    /// A date range on the default begin date; these names carry no Utc suffix, unlike the payment
    /// filters.
    /// </summary>
    public DateTime? DefaultResourceBeginDateMin { get; set; }

    public DateTime? DefaultResourceBeginDateMax { get; set; }

    /// <summary>
    /// Single enum value; ResourceCreateDto's IsOneTimeSubscription has no filter counterpart here.
    /// </summary>
    public SubscriptionType? SubscriptionType { get; set; }

    public bool? IsActive { get; set; }

    public Guid? ResourceTypeId { get; set; }

    public Guid? ResourceCategoryId { get; set; }

    public Guid? MeasureUnitId { get; set; }
}
