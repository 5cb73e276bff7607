/*
 * Reads subscription payments for lookup, listing and counting, optionally joined with the
 * subscription, resource and user each one refers to. ApplyFilter turns the many optional criteria
 * into WHERE clauses, and the list, joined-list and count methods all pass the same arguments to
 * it, so the count for a set of criteria equals the number of rows the lists return for them
 * before paging. GetQueryForNavigationPropertiesAsync wraps the filtered query in left joins, and
 * only the final ToListAsync, FirstOrDefaultAsync or LongCountAsync sends one SQL statement to the
 * database.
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

namespace Zaltavan.EC.Payments;

/// <summary>
/// Plain create, read, update and delete of SubscriptionPayment come from ABP's EF Core base
/// repository; this class adds only the filtered and joined queries.
/// </summary>
public class EfCoreSubscriptionPaymentRepository : EfCoreRepository<ECDbContext, SubscriptionPayment, Guid>, ISubscriptionPaymentRepository
{
    /// <summary>
    /// ABP's provider supplies the ECDbContext of the current unit of work, so the payment query
    /// and the joined sets come from the same context.
    /// </summary>
    public EfCoreSubscriptionPaymentRepository(IDbContextProvider<ECDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Either returns a full result or throws EntityNotFoundException, never null. A payment whose
    /// subscription, resource or user row is missing is still returned, with those properties null.
    /// </summary>
    public virtual async Task<SubscriptionPaymentWithNavigationProperties> GetWithNavigationPropertiesAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // The id filter goes on the payment query before it is wrapped, so the joins start from at
        // most one payment row.
        var subscriptionPayments = (await GetQueryableAsync()).Where(e => e.Id == id);
        // GetCancellationToken returns the given token, or ABP's ambient token when the default
        // value is passed.
        var result = await (await GetQueryForNavigationPropertiesAsync(subscriptionPayments))
            .FirstOrDefaultAsync(GetCancellationToken(cancellationToken));
        // FirstOrDefaultAsync yields null when no row matched; the exception carries the entity
        // type and the requested id.
        if (result == null)
        {
            throw new EntityNotFoundException(typeof(SubscriptionPayment), id);
        }

        return result;
    }

    /// <summary>
    /// Returns one page of payments with their related rows. Each criterion left null adds no
    /// condition, so passing null throughout with the defaults returns every payment in the default
    /// order, and the default maxResultCount of int.MaxValue leaves the page unbounded.
    /// </summary>
    public virtual async Task<List<SubscriptionPaymentWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText,
        string? number,
        string? description,
        SubscriptionPaymentGatewayType? gatewayType,
        SubscriptionPaymentStatus? paymentState,
        PaymentPeriodType? paymentPeriodType,
        decimal? amountMin,
        decimal? amountMax,
        DateTime? resourceBeginDateUtcMin,
        DateTime? resourceBeginDateUtcMax,
        DateTime? resourceEndDateUtcMin,
        DateTime? resourceEndDateUtcMax,
        int? hourCountMin,
        int? hourCountMax,
        int? dayCountMin,
        int? dayCountMax,
        string? transactionNumber,
        string? billNumber,
        bool? isRecurring,
        Guid? paymentId,
        DateTime? paidTimeMin,
        DateTime? paidTimeMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? cancellationReason,
        string? currency,
        decimal? discountMin,
        decimal? discountMax,
        decimal? actualAmountMin,
        decimal? actualAmountMax,
        decimal? refundAmountMin,
        decimal? refundAmountMax,
        string? customerRemark,
        string? staffRemark,
        ResourcePaymentType? resourcePaymentType,
        double? hourlyCountMin,
        double? hourlyCountMax,
        double? dailyCountMin,
        double? dailyCountMax,
        double? weeklyCountMin,
        double? weeklyCountMax,
        double? monthlyCountMin,
        double? monthlyCountMax,
        double? yearlyCountMin,
        double? yearlyCountMax,
        bool? refundable,
        string? refundableReason,
        DateTime? negativeResourceBeginDateUtcMin,
        DateTime? negativeResourceBeginDateUtcMax,
        DateTime? negativeResourceEndDateUtcMin,
        DateTime? negativeResourceEndDateUtcMax,
        int? subscriptionCountMin,
        int? subscriptionCountMax,
        Guid? subscriptionId,
        Guid? resourceId,
        Guid? appUserId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Filtering runs on bare SubscriptionPayment before the joins, so every criterion tests
        // payment columns only; related subscriptions, resources and users can be filtered only by
        // the ids stored on the payment.
        var subscriptionPayments = ApplyFilter(await GetQueryableAsync(), filterText, number, description, gatewayType, paymentState, paymentPeriodType, amountMin, amountMax, resourceBeginDateUtcMin, resourceBeginDateUtcMax, resourceEndDateUtcMin, resourceEndDateUtcMax, hourCountMin, hourCountMax, dayCountMin, dayCountMax, transactionNumber, billNumber, isRecurring, paymentId, paidTimeMin, paidTimeMax, completionTimeMin, completionTimeMax, canceledTimeMin, canceledTimeMax, cancellationReason, currency, discountMin, discountMax, actualAmountMin, actualAmountMax, refundAmountMin, refundAmountMax, customerRemark, staffRemark, resourcePaymentType, hourlyCountMin, hourlyCountMax, dailyCountMin, dailyCountMax, weeklyCountMin, weeklyCountMax, monthlyCountMin, monthlyCountMax, yearlyCountMin, yearlyCountMax, refundable, refundableReason, negativeResourceBeginDateUtcMin, negativeResourceBeginDateUtcMax, negativeResourceEndDateUtcMin, negativeResourceEndDateUtcMax, subscriptionCountMin, subscriptionCountMax, subscriptionId, resourceId, appUserId);
        // Each join matches on the related entity's Id key, so it adds at most one row per payment
        // and the result holds one row per matching payment.
        var query = await GetQueryForNavigationPropertiesAsync(subscriptionPayments);
        // System.Linq.Dynamic.Core parses the sorting string at run time against this query's row
        // type, SubscriptionPaymentWithNavigationProperties, so a caller's string must reach
        // members through that wrapper, for example "SubscriptionPayment.Amount desc".
        // GetDefaultSorting is called with true here and with false in GetListAsync, whose rows
        // are bare SubscriptionPayment. A null, empty or whitespace-only string falls back to the
        // default.
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionPaymentConsts.GetDefaultSorting(true) : sorting);
        // PageBy skips skipCount rows of the sorted result and then takes maxResultCount; with
        // skipCount 40 and maxResultCount 20, rows 41 to 60 are returned.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// Same criteria, sorting and paging as GetListWithNavigationPropertiesAsync, but without the
    /// joins: it returns bare SubscriptionPayment entities and reads no other tables.
    /// </summary>
    public virtual async Task<List<SubscriptionPayment>> GetListAsync(
        string? filterText,
        string? number,
        string? description,
        SubscriptionPaymentGatewayType? gatewayType,
        SubscriptionPaymentStatus? paymentState,
        PaymentPeriodType? paymentPeriodType,
        decimal? amountMin,
        decimal? amountMax,
        DateTime? resourceBeginDateUtcMin,
        DateTime? resourceBeginDateUtcMax,
        DateTime? resourceEndDateUtcMin,
        DateTime? resourceEndDateUtcMax,
        int? hourCountMin,
        int? hourCountMax,
        int? dayCountMin,
        int? dayCountMax,
        string? transactionNumber,
        string? billNumber,
        bool? isRecurring,
        Guid? paymentId,
        DateTime? paidTimeMin,
        DateTime? paidTimeMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? cancellationReason,
        string? currency,
        decimal? discountMin,
        decimal? discountMax,
        decimal? actualAmountMin,
        decimal? actualAmountMax,
        decimal? refundAmountMin,
        decimal? refundAmountMax,
        string? customerRemark,
        string? staffRemark,
        ResourcePaymentType? resourcePaymentType,
        double? hourlyCountMin,
        double? hourlyCountMax,
        double? dailyCountMin,
        double? dailyCountMax,
        double? weeklyCountMin,
        double? weeklyCountMax,
        double? monthlyCountMin,
        double? monthlyCountMax,
        double? yearlyCountMin,
        double? yearlyCountMax,
        bool? refundable,
        string? refundableReason,
        DateTime? negativeResourceBeginDateUtcMin,
        DateTime? negativeResourceBeginDateUtcMax,
        DateTime? negativeResourceEndDateUtcMin,
        DateTime? negativeResourceEndDateUtcMax,
        int? subscriptionCountMin,
        int? subscriptionCountMax,
        Guid? subscriptionId,
        Guid? resourceId,
        Guid? appUserId,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // The ApplyFilter call is identical to the joined list's, so both lists select the same
        // payments for the same arguments.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, number, description, gatewayType, paymentState, paymentPeriodType, amountMin, amountMax, resourceBeginDateUtcMin, resourceBeginDateUtcMax, resourceEndDateUtcMin, resourceEndDateUtcMax, hourCountMin, hourCountMax, dayCountMin, dayCountMax, transactionNumber, billNumber, isRecurring, paymentId, paidTimeMin, paidTimeMax, completionTimeMin, completionTimeMax, canceledTimeMin, canceledTimeMax, cancellationReason, currency, discountMin, discountMax, actualAmountMin, actualAmountMax, refundAmountMin, refundAmountMax, customerRemark, staffRemark, resourcePaymentType, hourlyCountMin, hourlyCountMax, dailyCountMin, dailyCountMax, weeklyCountMin, weeklyCountMax, monthlyCountMin, monthlyCountMax, yearlyCountMin, yearlyCountMax, refundable, refundableReason, negativeResourceBeginDateUtcMin, negativeResourceBeginDateUtcMax, negativeResourceEndDateUtcMin, negativeResourceEndDateUtcMax, subscriptionCountMin, subscriptionCountMax, subscriptionId, resourceId, appUserId);
        // Here the sorting string is parsed against SubscriptionPayment itself, so members are
        // named directly, for example "Amount desc".
        query = query.OrderBy(string.IsNullOrWhiteSpace(sorting) ? SubscriptionPaymentConsts.GetDefaultSorting(false) : sorting);
        // With the defaults, skipCount 0 and maxResultCount int.MaxValue, every matching payment
        // is returned.
        return await query.PageBy(skipCount, maxResultCount).ToListAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// The total equals the number of rows either list method returns for the same criteria with
    /// skipCount 0 and maxResultCount int.MaxValue; there is no sorting or paging argument because
    /// neither changes a count.
    /// </summary>
    public virtual async Task<long> GetCountAsync(
        string? filterText,
        string? number,
        string? description,
        SubscriptionPaymentGatewayType? gatewayType,
        SubscriptionPaymentStatus? paymentState,
        PaymentPeriodType? paymentPeriodType,
        decimal? amountMin,
        decimal? amountMax,
        DateTime? resourceBeginDateUtcMin,
        DateTime? resourceBeginDateUtcMax,
        DateTime? resourceEndDateUtcMin,
        DateTime? resourceEndDateUtcMax,
        int? hourCountMin,
        int? hourCountMax,
        int? dayCountMin,
        int? dayCountMax,
        string? transactionNumber,
        string? billNumber,
        bool? isRecurring,
        Guid? paymentId,
        DateTime? paidTimeMin,
        DateTime? paidTimeMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? cancellationReason,
        string? currency,
        decimal? discountMin,
        decimal? discountMax,
        decimal? actualAmountMin,
        decimal? actualAmountMax,
        decimal? refundAmountMin,
        decimal? refundAmountMax,
        string? customerRemark,
        string? staffRemark,
        ResourcePaymentType? resourcePaymentType,
        double? hourlyCountMin,
        double? hourlyCountMax,
        double? dailyCountMin,
        double? dailyCountMax,
        double? weeklyCountMin,
        double? weeklyCountMax,
        double? monthlyCountMin,
        double? monthlyCountMax,
        double? yearlyCountMin,
        double? yearlyCountMax,
        bool? refundable,
        string? refundableReason,
        DateTime? negativeResourceBeginDateUtcMin,
        DateTime? negativeResourceBeginDateUtcMax,
        DateTime? negativeResourceEndDateUtcMin,
        DateTime? negativeResourceEndDateUtcMax,
        int? subscriptionCountMin,
        int? subscriptionCountMax,
        Guid? subscriptionId,
        Guid? resourceId,
        Guid? appUserId,
        CancellationToken cancellationToken = default)
    {
        // No joins are added; each would contribute at most one row per payment, so the count
        // would stay the same.
        var query = ApplyFilter(await GetQueryableAsync(), filterText, number, description, gatewayType, paymentState, paymentPeriodType, amountMin, amountMax, resourceBeginDateUtcMin, resourceBeginDateUtcMax, resourceEndDateUtcMin, resourceEndDateUtcMax, hourCountMin, hourCountMax, dayCountMin, dayCountMax, transactionNumber, billNumber, isRecurring, paymentId, paidTimeMin, paidTimeMax, completionTimeMin, completionTimeMax, canceledTimeMin, canceledTimeMax, cancellationReason, currency, discountMin, discountMax, actualAmountMin, actualAmountMax, refundAmountMin, refundAmountMax, customerRemark, staffRemark, resourcePaymentType, hourlyCountMin, hourlyCountMax, dailyCountMin, dailyCountMax, weeklyCountMin, weeklyCountMax, monthlyCountMin, monthlyCountMax, yearlyCountMin, yearlyCountMax, refundable, refundableReason, negativeResourceBeginDateUtcMin, negativeResourceBeginDateUtcMax, negativeResourceEndDateUtcMin, negativeResourceEndDateUtcMax, subscriptionCountMin, subscriptionCountMax, subscriptionId, resourceId, appUserId);
        // LongCountAsync returns a long, matching the Task<long> result, so the count does not
        // overflow above int.MaxValue.
        return await query.LongCountAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>Left-joins each payment with its subscription, resource and user.</summary>
    protected virtual async Task<IQueryable<SubscriptionPaymentWithNavigationProperties>> GetQueryForNavigationPropertiesAsync(
        IQueryable<SubscriptionPayment> subscriptionPayments)
    {
        // The context comes from the same provider as GetQueryableAsync, so the payment query and
        // the joined sets belong to one context and translate into a single SQL statement.
        var dbContext = await GetDbContextAsync();
        // Each join ... into ... from ... DefaultIfEmpty() pair is the LINQ form of a left outer
        // join: a payment with no matching subscription, resource or user still yields a row, with
        // that property null. The resource key is cast to Guid? so its type matches the nullable
        // ResourceId; a payment whose ResourceId is null gets a null Resource.
        return from subscriptionPayment in subscriptionPayments
               join subscription in dbContext.Subscriptions on subscriptionPayment.SubscriptionId equals subscription.Id into subscriptions
               from subscription in subscriptions.DefaultIfEmpty()
               join resource in dbContext.Resources on subscriptionPayment.ResourceId equals (Guid?)resource.Id into resources
               from resource in resources.DefaultIfEmpty()
               join appUser in dbContext.Users on subscriptionPayment.AppUserId equals appUser.Id into appUsers
               from appUser in appUsers.DefaultIfEmpty()
               select new SubscriptionPaymentWithNavigationProperties
               {
                   // SubscriptionPayment is never null here because the payment query is the left
                   // side of every join; only the three joined properties can be null.
                   SubscriptionPayment = subscriptionPayment,
                   Subscription = subscription,
                   Resource = resource,
                   AppUser = appUser
               };
    }

    /// <summary>
    /// Adds one WHERE condition for each criterion that carries a value and leaves the query
    /// unchanged for the rest, so the conditions combine with AND. Text criteria match by
    /// substring, ranges are inclusive at both ends, and the id criteria treat Guid.Empty like
    /// null. Nothing runs here; the caller decides whether to list, page or count.
    /// </summary>
    protected virtual IQueryable<SubscriptionPayment> ApplyFilter(
        IQueryable<SubscriptionPayment> query,
        string? filterText,
        string? number,
        string? description,
        SubscriptionPaymentGatewayType? gatewayType,
        SubscriptionPaymentStatus? paymentState,
        PaymentPeriodType? paymentPeriodType,
        decimal? amountMin,
        decimal? amountMax,
        DateTime? resourceBeginDateUtcMin,
        DateTime? resourceBeginDateUtcMax,
        DateTime? resourceEndDateUtcMin,
        DateTime? resourceEndDateUtcMax,
        int? hourCountMin,
        int? hourCountMax,
        int? dayCountMin,
        int? dayCountMax,
        string? transactionNumber,
        string? billNumber,
        bool? isRecurring,
        Guid? paymentId,
        DateTime? paidTimeMin,
        DateTime? paidTimeMax,
        DateTime? completionTimeMin,
        DateTime? completionTimeMax,
        DateTime? canceledTimeMin,
        DateTime? canceledTimeMax,
        string? cancellationReason,
        string? currency,
        decimal? discountMin,
        decimal? discountMax,
        decimal? actualAmountMin,
        decimal? actualAmountMax,
        decimal? refundAmountMin,
        decimal? refundAmountMax,
        string? customerRemark,
        string? staffRemark,
        ResourcePaymentType? resourcePaymentType,
        double? hourlyCountMin,
        double? hourlyCountMax,
        double? dailyCountMin,
        double? dailyCountMax,
        double? weeklyCountMin,
        double? weeklyCountMax,
        double? monthlyCountMin,
        double? monthlyCountMax,
        double? yearlyCountMin,
        double? yearlyCountMax,
        bool? refundable,
        string? refundableReason,
        DateTime? negativeResourceBeginDateUtcMin,
        DateTime? negativeResourceBeginDateUtcMax,
        DateTime? negativeResourceEndDateUtcMin,
        DateTime? negativeResourceEndDateUtcMax,
        int? subscriptionCountMin,
        int? subscriptionCountMax,
        Guid? subscriptionId,
        Guid? resourceId,
        Guid? appUserId)
    {
        // WhereIf adds its predicate only when its first argument is true, and whitespace-only
        // text counts as absent. filterText is a free search: a payment matches when any of the
        // nine text columns contains it, and null columns are skipped. Example: filterText "INV"
        // with amountMin 100 and amountMax 200 keeps payments whose Number, BillNumber or any
        // other listed text column contains "INV" and whose Amount lies between 100 and 200
        // inclusive. A row whose compared column is null fails that range check.
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e =>
                (e.Number != null && e.Number.Contains(filterText!)) ||
                (e.Description != null && e.Description.Contains(filterText!)) ||
                (e.TransactionNumber != null && e.TransactionNumber.Contains(filterText!)) ||
                (e.BillNumber != null && e.BillNumber.Contains(filterText!)) ||
                (e.CancellationReason != null && e.CancellationReason.Contains(filterText!)) ||
                (e.Currency != null && e.Currency.Contains(filterText!)) ||
                (e.CustomerRemark != null && e.CustomerRemark.Contains(filterText!)) ||
                (e.StaffRemark != null && e.StaffRemark.Contains(filterText!)) ||
                (e.RefundableReason != null && e.RefundableReason.Contains(filterText!)))
            .WhereIf(!string.IsNullOrWhiteSpace(number), e => e.Number != null && e.Number.Contains(number!))
            .WhereIf(!string.IsNullOrWhiteSpace(description), e => e.Description != null && e.Description.Contains(description!))
            .WhereIf(gatewayType.HasValue, e => e.GatewayType == gatewayType)
            .WhereIf(paymentState.HasValue, e => e.PaymentState == paymentState)
            .WhereIf(paymentPeriodType.HasValue, e => e.PaymentPeriodType == paymentPeriodType)
            .WhereIf(amountMin.HasValue, e => e.Amount >= amountMin)
            .WhereIf(amountMax.HasValue, e => e.Amount <= amountMax)
            .WhereIf(resourceBeginDateUtcMin.HasValue, e => e.ResourceBeginDateUtc >= resourceBeginDateUtcMin)
            .WhereIf(resourceBeginDateUtcMax.HasValue, e => e.ResourceBeginDateUtc <= resourceBeginDateUtcMax)
            .WhereIf(resourceEndDateUtcMin.HasValue, e => e.ResourceEndDateUtc >= resourceEndDateUtcMin)
            .WhereIf(resourceEndDateUtcMax.HasValue, e => e.ResourceEndDateUtc <= resourceEndDateUtcMax)
            .WhereIf(hourCountMin.HasValue, e => e.HourCount >= hourCountMin)
            .WhereIf(hourCountMax.HasValue, e => e.HourCount <= hourCountMax)
            .WhereIf(dayCountMin.HasValue, e => e.DayCount >= dayCountMin)
            .WhereIf(dayCountMax.HasValue, e => e.DayCount <= dayCountMax)
            .WhereIf(!string.IsNullOrWhiteSpace(transactionNumber), e => e.TransactionNumber != null && e.TransactionNumber.Contains(transactionNumber!))
            .WhereIf(!string.IsNullOrWhiteSpace(billNumber), e => e.BillNumber != null && e.BillNumber.Contains(billNumber!))
            .WhereIf(isRecurring.HasValue, e => e.IsRecurring == isRecurring)
            .WhereIf(paymentId.HasValue && paymentId != Guid.Empty, e => e.PaymentId == paymentId)
            .WhereIf(paidTimeMin.HasValue, e => e.PaidTime >= paidTimeMin)
            .WhereIf(paidTimeMax.HasValue, e => e.PaidTime <= paidTimeMax)
            .WhereIf(completionTimeMin.HasValue, e => e.CompletionTime >= completionTimeMin)
            .WhereIf(completionTimeMax.HasValue, e => e.CompletionTime <= completionTimeMax)
            .WhereIf(canceledTimeMin.HasValue, e => e.CanceledTime >= canceledTimeMin)
            .WhereIf(canceledTimeMax.HasValue, e => e.CanceledTime <= canceledTimeMax)
            .WhereIf(!string.IsNullOrWhiteSpace(cancellationReason), e => e.CancellationReason != null && e.CancellationReason.Contains(cancellationReason!))
            .WhereIf(!string.IsNullOrWhiteSpace(currency), e => e.Currency != null && e.Currency.Contains(currency!))
            .WhereIf(discountMin.HasValue, e => e.Discount >= discountMin)
            .WhereIf(discountMax.HasValue, e => e.Discount <= discountMax)
            .WhereIf(actualAmountMin.HasValue, e => e.ActualAmount >= actualAmountMin)
            .WhereIf(actualAmountMax.HasValue, e => e.ActualAmount <= actualAmountMax)
            .WhereIf(refundAmountMin.HasValue, e => e.RefundAmount >= refundAmountMin)
            .WhereIf(refundAmountMax.HasValue, e => e.RefundAmount <= refundAmountMax)
            .WhereIf(!string.IsNullOrWhiteSpace(customerRemark), e => e.CustomerRemark != null && e.CustomerRemark.Contains(customerRemark!))
            .WhereIf(!string.IsNullOrWhiteSpace(staffRemark), e => e.StaffRemark != null && e.StaffRemark.Contains(staffRemark!))
            .WhereIf(resourcePaymentType.HasValue, e => e.ResourcePaymentType == resourcePaymentType)
            .WhereIf(hourlyCountMin.HasValue, e => e.HourlyCount >= hourlyCountMin)
            .WhereIf(hourlyCountMax.HasValue, e => e.HourlyCount <= hourlyCountMax)
            .WhereIf(dailyCountMin.HasValue, e => e.DailyCount >= dailyCountMin)
            .WhereIf(dailyCountMax.HasValue, e => e.DailyCount <= dailyCountMax)
            .WhereIf(weeklyCountMin.HasValue, e => e.WeeklyCount >= weeklyCountMin)
            .WhereIf(weeklyCountMax.HasValue, e => e.WeeklyCount <= weeklyCountMax)
            .WhereIf(monthlyCountMin.HasValue, e => e.MonthlyCount >= monthlyCountMin)
            .WhereIf(monthlyCountMax.HasValue, e => e.MonthlyCount <= monthlyCountMax)
            .WhereIf(yearlyCountMin.HasValue, e => e.YearlyCount >= yearlyCountMin)
            .WhereIf(yearlyCountMax.HasValue, e => e.YearlyCount <= yearlyCountMax)
            .WhereIf(refundable.HasValue, e => e.Refundable == refundable)
            .WhereIf(!string.IsNullOrWhiteSpace(refundableReason), e => e.RefundableReason != null && e.RefundableReason.Contains(refundableReason!))
            .WhereIf(negativeResourceBeginDateUtcMin.HasValue, e => e.NegativeResourceBeginDateUtc >= negativeResourceBeginDateUtcMin)
            .WhereIf(negativeResourceBeginDateUtcMax.HasValue, e => e.NegativeResourceBeginDateUtc <= negativeResourceBeginDateUtcMax)
            .WhereIf(negativeResourceEndDateUtcMin.HasValue, e => e.NegativeResourceEndDateUtc >= negativeResourceEndDateUtcMin)
            .WhereIf(negativeResourceEndDateUtcMax.HasValue, e => e.NegativeResourceEndDateUtc <= negativeResourceEndDateUtcMax)
            .WhereIf(subscriptionCountMin.HasValue, e => e.SubscriptionCount >= subscriptionCountMin)
            .WhereIf(subscriptionCountMax.HasValue, e => e.SubscriptionCount <= subscriptionCountMax)
            .WhereIf(subscriptionId.HasValue && subscriptionId != Guid.Empty, e => e.SubscriptionId == subscriptionId)
            .WhereIf(resourceId.HasValue && resourceId != Guid.Empty, e => e.ResourceId == resourceId)
            .WhereIf(appUserId.HasValue && appUserId != Guid.Empty, e => e.AppUserId == appUserId);
    }
}
