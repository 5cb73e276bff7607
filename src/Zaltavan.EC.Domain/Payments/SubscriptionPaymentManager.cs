using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Settings;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// A subscription's payment figures. Paid payments (Succeeded or Completed) give local days: a forward period with
    /// an amount adds its days, a free forward period moves the days of its negative (postponed) range onto its own,
    /// a reversed period (rollback) takes its days back. The daily price is the net amount of those payments over the
    /// days left (the resource's daily price while there are none). The same figures are read from the subscription's
    /// items: valid items are pending, confirmed or consumed days with an amount, or postponed days (worth their price).
    /// </summary>
    public class SubscriptionPaymentManager : DomainService, ISubscriptionPaymentManager
    {
        protected IRepository<SubscriptionPayment, Guid> _subscriptionPaymentRepository;
        protected IRepository<SubscriptionItem, Guid> _subscriptionItemRepository;
        protected IRepository<Subscription, Guid> _subscriptionRepository;
        protected IRepository<Resource, Guid> _resourceRepository;

        public SubscriptionPaymentManager(IRepository<SubscriptionPayment, Guid> subscriptionPaymentRepository, IRepository<SubscriptionItem, Guid> subscriptionItemRepository,
            IRepository<Subscription, Guid> subscriptionRepository, IRepository<Resource, Guid> resourceRepository)
        {
            _subscriptionPaymentRepository = subscriptionPaymentRepository;
            _subscriptionItemRepository = subscriptionItemRepository;
            _subscriptionRepository = subscriptionRepository;
            _resourceRepository = resourceRepository;
        }

        /// <summary>The net amount of the subscription's paid payments (refunds are negative).</summary>
        public virtual async Task<decimal> GetSubscriptionTotalPaymentAmountAsync(Guid? tenantId, Guid subscriptionId)
        {
            using (CurrentTenant.Change(tenantId))
            {
                // Only Succeeded or Completed payments count, and refunds subtract. No payments
                // gives 0.
                return (await GetPaidPaymentsAsync(subscriptionId)).Sum(x => x.ActualAmount);
            }
        }

        /// <summary>What the paid days up to today are worth.</summary>
        public virtual async Task<decimal> GetSubscriptionCumulativePaymentAmountAsync(Guid? tenantId, Guid subscriptionId)
        {
            using (CurrentTenant.Change(tenantId))
            {
                var (days, amount) = await GetPaidDaysAsync(subscriptionId);
                // The amount is spread evenly over the paid days, e.g. 300 over 30 days with 10 up
                // to today gives 300 * 10 / 30 = 100. It multiplies before dividing to keep
                // precision, and the zero check avoids dividing by zero.
                return days.Count == 0 ? 0 : Round(amount * days.Keys.Count(d => d <= Clock.Now.Date) / days.Count);
            }
        }

        /// <summary>
        /// The window's figures (local dates; a missing bound is the first or last paid day, else the subscription's date).
        /// A day is in the window when it overlaps it.
        /// </summary>
        public virtual async Task<SubscriptionCurrentCumulativePaymentAmountResult> GetSubscriptionCurrentCumulativePaymentAmountAsync(Guid? tenantId, Guid subscriptionId, DateTime? beginDate, DateTime? endDate)
        {
            using (CurrentTenant.Change(tenantId))
            {
                var subscription = await _subscriptionRepository.GetAsync(subscriptionId);
                var (days, amount) = await GetPaidDaysAsync(subscriptionId);
                var begin = beginDate ?? (days.Count > 0 ? days.Keys.Min() : ToLocal(subscription.SubscriptionBeginDateUtc));
                // An open end runs to one second before the day after the last paid day, so that
                // whole day is inside the window.
                var end = endDate ?? (days.Count > 0 ? days.Keys.Max().AddDays(1).AddSeconds(-1) : ToLocal(subscription.SubscriptionEndDateUtc));
                // A day is in when its end is past begin and its start is not after end. A begin
                // at 10:00 still takes in that day.
                bool InWindow(DateTime day) => (begin == null || day.AddDays(1) > begin) && (end == null || day <= end);

                var valid = days.Where(x => InWindow(x.Key)).ToList();
                var refundable = valid.Where(x => x.Value).Select(x => x.Key).ToList();
                // An item's day is its BelongDate, else its PlannedDateTime, as a local date.
                // Items with neither are dropped.
                var items = (await _subscriptionItemRepository.GetListAsync(x => x.SubscriptionId == subscriptionId))
                    .Select(x => (Day: ToLocal(x.BelongDate ?? x.PlannedDateTime)?.Date, Item: x))
                    .Where(x => x.Day != null && InWindow(x.Day.Value) && IsValid(x.Item)).ToList();
                // Consumed items never count as refundable, even when flagged Refundable.
                var refundableItems = items.Where(x => x.Item.Refundable && x.Item.State != SubscriptionItemStatus.Consumed).ToList();

                return new SubscriptionCurrentCumulativePaymentAmountResult
                {
                    BeginDate = AsLocal(begin),
                    EndDate = AsLocal(end),
                    ResourceDailyPrice = days.Count > 0 ? Round(amount / days.Count) : (await _resourceRepository.FindAsync(subscription.ResourceId))?.DailyPrice,
                    TotalValidDays = days.Count,
                    CumulativeValidDays = days.Keys.Count(d => end == null || d <= end),
                    SpanDays = begin != null && end != null && end.Value.Date >= begin.Value.Date ? (end.Value.Date - begin.Value.Date).Days + 1 : 0,
                    Amount = days.Count == 0 ? 0 : Round(amount * valid.Count / days.Count),
                    ValidDays = valid.Count,
                    ValidDaysRemark = Ranges(valid.Select(x => x.Key)),
                    RefundableDays = refundable.Count,
                    RefundableDaysRemark = Ranges(refundable),
                    AmountBySubscriptionItems = items.Sum(x => ItemValue(x.Item)),
                    ValidDaysBySubscriptionItems = items.Select(x => x.Day!.Value).Distinct().Count(),
                    ValidDaysRemarkBySubscriptionItems = Ranges(items.Select(x => x.Day!.Value)),
                    RefundableDaysBySubscriptionItems = refundableItems.Select(x => x.Day!.Value).Distinct().Count(),
                    RefundableDaysRemarkBySubscriptionItems = Ranges(refundableItems.Select(x => x.Day!.Value)),
                    RefundableAmountBySubscriptionItems = refundableItems.Sum(x => ItemValue(x.Item))
                };
            }
        }

        protected virtual async Task<List<SubscriptionPayment>> GetPaidPaymentsAsync(Guid subscriptionId)
        {
            // The order matters. GetPaidDaysAsync replays these payments, so a later payment
            // overwrites or removes the days of an earlier one.
            return (await _subscriptionPaymentRepository.GetListAsync(x => x.SubscriptionId == subscriptionId &&
                    (x.PaymentState == SubscriptionPaymentStatus.Succeeded || x.PaymentState == SubscriptionPaymentStatus.Completed)))
                .OrderBy(x => x.PaidTime ?? x.CreationTime).ThenBy(x => x.CreationTime).ToList();
        }

        /// <summary>The paid local days (with whether they are refundable) and the net amount of the payments that gave or took them.</summary>
        protected virtual async Task<(Dictionary<DateTime, bool> Days, decimal Amount)> GetPaidDaysAsync(Guid subscriptionId)
        {
            var days = new Dictionary<DateTime, bool>();
            var amount = 0m;
            // Payments without both period bounds are skipped, and their amount is left out of the
            // total.
            foreach (var payment in (await GetPaidPaymentsAsync(subscriptionId)).Where(x => x.ResourceBeginDateUtc != null && x.ResourceEndDateUtc != null))
            {
                // An end equal to its begin is not forward. Such a one-day period is only removed
                // (amount 0 or less) or skipped.
                var forward = payment.ResourceEndDateUtc > payment.ResourceBeginDateUtc;
                var period = Days(payment.ResourceBeginDateUtc!.Value, payment.ResourceEndDateUtc!.Value);
                if (forward && payment.ActualAmount > 0)
                {
                    // A later payment over the same day replaces the refundable flag.
                    period.ForEach(d => days[d] = payment.Refundable);
                }
                else if (forward && payment.ActualAmount == 0 && payment.NegativeResourceBeginDateUtc != null && payment.NegativeResourceEndDateUtc != null)
                {
                    var postponed = Days(payment.NegativeResourceBeginDateUtc.Value, payment.NegativeResourceEndDateUtc.Value);
                    var moved = new List<(DateTime Day, bool Refundable)>();
                    // Postponed days pair with period days by position. Extra days on either side
                    // are ignored, and a postponed day that is not paid moves nothing.
                    for (var i = 0; i < Math.Min(period.Count, postponed.Count); i++)
                    {
                        if (days.Remove(postponed[i], out var isRefundable))
                        {
                            moved.Add((period[i], isRefundable));
                        }
                    }
                    // The moved days are written only after all removals. Otherwise removing a
                    // later postponed day could drop a day just moved onto it.
                    moved.ForEach(x => days[x.Day] = x.Refundable);
                }
                else if (!forward && payment.ActualAmount <= 0)
                {
                    period.ForEach(d => days.Remove(d));
                }
                else
                {
                    // A forward payment with a negative amount, a reversed one with a positive
                    // amount, or a free one without a postponed range changes nothing and adds
                    // nothing.
                    continue;
                }
                amount += payment.ActualAmount;
            }
            return (days, amount);
        }

        /// <summary>The local days of a period (UTC), stepping a day from its begin towards its end as the items are generated.</summary>
        protected static List<DateTime> Days(DateTime beginUtc, DateTime endUtc)
        {
            var days = new List<DateTime>();
            // A reversed period lists its days from begin down to end.
            var step = endUtc >= beginUtc ? 1 : -1;
            // Steps keep begin's time of day. From 08:00 on one day to 07:00 two days later gives
            // two days, since the third step passes the end.
            for (var d = beginUtc; step > 0 ? d <= endUtc : d >= endUtc; d = d.AddDays(step))
            {
                days.Add(ToLocal(d)!.Value.Date);
            }
            return days;
        }

        protected static bool IsValid(SubscriptionItem item)
        {
            // Postponed items (NegativeBelongDate set) stay valid without an amount.
            return (item.State is SubscriptionItemStatus.Pending or SubscriptionItemStatus.Confirmed or SubscriptionItemStatus.Consumed) &&
                   (item.Amount > 0 || item.NegativeBelongDate != null);
        }

        /// <summary>
        /// The amount when positive, else the price, else 0.
        /// </summary>
        protected static decimal ItemValue(SubscriptionItem item) => item.Amount > 0 ? item.Amount.Value : item.Price ?? 0;

        /// <summary>Days as ranges, e.g. "2026-06-01~2026-06-10, 2026-06-15"; null without days.</summary>
        protected static string? Ranges(IEnumerable<DateTime> days)
        {
            var ranges = new List<string>();
            foreach (var day in days.Distinct().OrderBy(d => d))
            {
                var text = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Extending the last range on the previous day only works because the days are
                // distinct and sorted.
                if (ranges.Count > 0 && ranges[^1].EndsWith(day.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
                {
                    // Keeps the range start and replaces its end.
                    ranges[^1] = ranges[^1].Split('~')[0] + "~" + text;
                }
                else
                {
                    ranges.Add(text);
                }
            }
            return ranges.Count == 0 ? null : string.Join(", ", ranges);
        }

        /// <summary>
        /// SpecifyKind only relabels the value, so an unspecified Kind is read as UTC before the
        /// conversion.
        /// </summary>
        protected static DateTime? ToLocal(DateTime? utc) => utc == null ? null : DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();

        /// <summary>
        /// Relabels Kind without shifting the clock time.
        /// </summary>
        protected static DateTime? AsLocal(DateTime? local) => local == null ? null : DateTime.SpecifyKind(local.Value, DateTimeKind.Local);

        /// <summary>
        /// Four decimals with midpoint away from zero, e.g. 0.00005 becomes 0.0001 and -0.00005
        /// becomes -0.0001.
        /// </summary>
        protected static decimal Round(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

        /// <summary>
        /// The next payment number of the tenant: the local day (yyyyMMdd) and a 4-digit sequence within the day. Deleted orders
        /// keep their numbers, so that no number is given twice.
        /// </summary>
        public virtual async Task<string> GetNewSerialNumberAsync(Guid? tenantId)
        {
            using (CurrentTenant.Change(tenantId))
            using (LazyServiceProvider.LazyGetRequiredService<IDataFilter>().Disable<ISoftDelete>())
            {
                var prefix = Clock.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                var numbers = await AsyncExecuter.ToListAsync((await _subscriptionPaymentRepository.GetQueryableAsync())
                    .Where(x => x.Number != null && x.Number.StartsWith(prefix)).Select(x => x.Number!));
                // A suffix that does not parse counts as 0. A day without numbers yields 0, so the
                // first number ends in "0001". D4 is only a minimum width, so 10000 prints five
                // digits.
                var last = numbers.Select(x => int.TryParse(x.Substring(prefix.Length), out var n) ? n : 0).DefaultIfEmpty().Max();
                return prefix + (last + 1).ToString("D4", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// False when the user's last payment order in the tenant was placed less than the setting
        /// "EC.Subscription.MinimumPaymentPlacementInterval" seconds ago (0 or missing: no limit).
        /// </summary>
        public virtual async Task<bool> IsMinimumPaymentPlacementIntervalValidAsync(Guid? tenantId, Guid appUserId)
        {
            using (CurrentTenant.Change(tenantId))
            {
                var interval = await LazyServiceProvider.LazyGetRequiredService<ISettingProvider>().GetAsync<int>("EC.Subscription.MinimumPaymentPlacementInterval");
                if (interval <= 0)
                {
                    return true;
                }
                // The user's latest order in any state counts. The cast to nullable makes "no
                // orders" come back as null rather than a default date.
                var last = await AsyncExecuter.FirstOrDefaultAsync((await _subscriptionPaymentRepository.GetQueryableAsync())
                    .Where(x => x.AppUserId == appUserId).OrderByDescending(x => x.CreationTime).Select(x => (DateTime?)x.CreationTime));
                // With an interval of 60, an order placed 45 seconds ago gives false.
                return last == null || (Clock.Now - last.Value).TotalSeconds >= interval;
            }
        }
    }
}
