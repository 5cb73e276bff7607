using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Resources;

/// <summary>
/// Something users subscribe to, with its prices per period (hourly, daily, weekly, monthly, yearly,
/// periodic or one-time), its subscription kind and its day counts.
/// </summary>
public class Resource : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }

    public virtual string? Name { get; set; }

    public virtual string? DisplayName { get; set; }

    public virtual string? Alias { get; set; }

    /// <summary>One-time price; for session subscriptions the price of PriceAllowedResourceQuantity sessions.</summary>
    public virtual decimal? Price { get; set; }

    public virtual decimal? AnnualPrice { get; set; }

    public virtual decimal? MonthlyPrice { get; set; }

    public virtual decimal? DailyPrice { get; set; }

    public virtual decimal? WeeklyPrice { get; set; }

    public virtual decimal? HourlyPrice { get; set; }

    /// <summary>Price of one period of PeriodicDayCount days.</summary>
    public virtual decimal? PeriodicPrice { get; set; }

    /// <summary>Number of sessions (or units) that Price buys.</summary>
    public virtual int? PriceAllowedResourceQuantity { get; set; }

    /// <summary>The resource a subscription moves to when it expires on this one.</summary>
    public virtual Guid? ExpiringResourceId { get; set; }

    public virtual int? TrialDayCount { get; set; }

    /// <summary>Days of grace after the subscription end before it is ended.</summary>
    public virtual int? WaitingDayAfterExpire { get; set; }

    public virtual int? OneTimeSubscriptionDefaultDayCount { get; set; }

    public virtual string? Description { get; set; }

    public virtual bool IsCheckSubscriptionPaymentTotalEnabled { get; set; }

    public virtual int DisplayOrder { get; set; }

    public virtual int? PeriodicDayCount { get; set; }

    public virtual int? HourlyHourCount { get; set; }

    public virtual DateTime? DefaultResourceBeginDate { get; set; }

    public virtual SubscriptionType SubscriptionType { get; set; }

    /// <summary>The resource is bought once (not renewed): no expiry notices, a new period starts on extension.</summary>
    public virtual bool IsOneTimeSubscription { get; set; }

    public virtual bool IsActive { get; set; }

    public virtual Guid ResourceTypeId { get; set; }

    public virtual Guid? ResourceCategoryId { get; set; }

    public virtual Guid? MeasureUnitId { get; set; }

    public Resource()
    {
    }

    public Resource(Guid id) : base(id)
    {
    }

    /// <summary>
    /// The price of one payment period: Test is hourly, DailyPrice, WeeklyPrice, the monthly periods
    /// (values 30..330 in steps of 30, one month per 30) use MonthlyPrice times the months, YearlyPrice
    /// uses AnnualPrice, Periodic uses PeriodicPrice, any other period the one-time Price.
    /// Throws a UserFriendlyException when the resource has no price for that period.
    /// </summary>
    public virtual decimal GetPaymentAmount(PaymentPeriodType paymentPeriodType)
    {
        var periodValue = (int)paymentPeriodType;
        decimal? amount;
        if (paymentPeriodType == PaymentPeriodType.Test)
        {
            amount = HourlyPrice;
        }
        else if (paymentPeriodType == PaymentPeriodType.DailyPrice)
        {
            amount = DailyPrice;
        }
        else if (paymentPeriodType == PaymentPeriodType.WeeklyPrice)
        {
            amount = WeeklyPrice;
        }
        else if (paymentPeriodType == PaymentPeriodType.YearlyPrice)
        {
            amount = AnnualPrice;
        }
        else if (paymentPeriodType == PaymentPeriodType.Periodic)
        {
            amount = PeriodicPrice;
        }
        else if (periodValue >= 30 && periodValue <= 330 && periodValue % 30 == 0)
        {
            amount = MonthlyPrice * (periodValue / 30);
        }
        else
        {
            amount = Price;
        }

        if (amount == null)
        {
            throw new UserFriendlyException(
                $"No price information found for the payment period {paymentPeriodType} of resource '{DisplayName ?? Name}'.");
        }

        return amount.Value;
    }
}
