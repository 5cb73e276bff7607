/*
 * Input for creating a resource: its names, a price per billing period, trial and expiry settings,
 * and the ids that tie it to a type, category and measure unit. The nullable prices and day counts
 * stay null when omitted. The non-nullable flags and DisplayOrder default to false and zero.
 */
using System;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Resources;

public class ResourceCreateDto
{
    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Alias { get; set; }

    public decimal? Price { get; set; }

    public decimal? AnnualPrice { get; set; }

    public decimal? MonthlyPrice { get; set; }

    public decimal? DailyPrice { get; set; }

    public decimal? WeeklyPrice { get; set; }

    public decimal? HourlyPrice { get; set; }

    public decimal? PeriodicPrice { get; set; }

    public int? PriceAllowedResourceQuantity { get; set; }

    public Guid? ExpiringResourceId { get; set; }

    public int? TrialDayCount { get; set; }

    public int? WaitingDayAfterExpire { get; set; }

    public int? OneTimeSubscriptionDefaultDayCount { get; set; }

    public string? Description { get; set; }

    public bool IsCheckSubscriptionPaymentTotalEnabled { get; set; }

    public int DisplayOrder { get; set; }

    public int? PeriodicDayCount { get; set; }

    public int? HourlyHourCount { get; set; }

    public DateTime? DefaultResourceBeginDate { get; set; }

    public SubscriptionType SubscriptionType { get; set; }

    public bool IsOneTimeSubscription { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Required: a non-nullable Guid, unlike the optional category and measure unit ids.
    /// </summary>
    public Guid ResourceTypeId { get; set; }

    public Guid? ResourceCategoryId { get; set; }

    public Guid? MeasureUnitId { get; set; }
}
