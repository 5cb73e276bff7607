/*
 * Integration tests for the subscription app service and the subscription payment manager. They
 * cover creating and editing subscriptions, change-reason lists, the extension prerequisite before
 * a checkout day, Excel export through the temp file service, and the payment figures derived from
 * paid periods and items. Every date is a whole local day offset from Today: Utc turns it into
 * UTC, and D turns it into the yyyy-MM-dd text used for item names and remarks, so expected
 * periods can be written as day numbers. Payments and items are seeded straight into the database
 * with Pay and Item, and the service or manager then recomputes amounts, day counts and remarks
 * from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Identity;
using Xunit;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Storage;
using Zaltavan.EC.Subscriptions;
using Zaltavan.School.Students;

namespace Zaltavan.EC.Tests.Subscriptions
{
    public class SubscriptionsTests : ECTestBase
    {
        /// <summary>
        /// Basic subscription permissions; single tests append the change-list or date-modifying
        /// permission when they need it.
        /// </summary>
        private static readonly string[] Grants = { "EC.Subscriptions", "EC.Subscriptions.Create", "EC.Subscriptions.Edit", "EC.Subscriptions.Delete" };
        /// <summary>
        /// Local midnight, taken once for the class; every day offset below is relative to it.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        public SubscriptionsTests()
        {
            // A fixed en-US culture makes the currency text "$310.00" and the long date pattern in
            // notes the same on every machine; ClearCachedData drops culture data cached before
            // the switch.
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            CultureInfo.CurrentCulture.ClearCachedData();
        }

        /// <summary>
        /// Local midnight of the offset day, in UTC; for example Utc(10).AddSeconds(-1) is the last
        /// second of local day 9.
        /// </summary>
        private static DateTime Utc(int day) => Today.AddDays(day).ToUniversalTime();

        /// <summary>
        /// Invariant culture keeps this format independent of the en-US setting, and items are
        /// named with this text and remarks list it.
        /// </summary>
        private static string D(int day) => Today.AddDays(day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private Resource SeedResource(string name, decimal? dailyPrice = 12)
        {
            var type = Seed(new ResourceType { TenantId = TenantId, Name = name + "-type", DisplayName = name + " type" });
            // Price 300 is the amount a new subscription takes unless a different amount is
            // allowed, and DailyPrice is the rate reported when no payment provides one.
            return Seed(new Resource { TenantId = TenantId, Name = name, DisplayName = name + "!", Price = 300, DailyPrice = dailyPrice, IsActive = true, ResourceTypeId = type.Id });
        }

        /// <summary>A paid payment for the days from..to (inclusive; a reversed range when to &lt; from).</summary>
        private SubscriptionPayment Pay(Guid subscriptionId, int from, int to, decimal amount, SubscriptionPaymentStatus state = SubscriptionPaymentStatus.Completed, bool refundable = true) =>
            Seed(new SubscriptionPayment
            {
                TenantId = TenantId, SubscriptionId = subscriptionId, PaymentState = state, ActualAmount = amount, Refundable = refundable,
                ResourceBeginDateUtc = Utc(from), ResourceEndDateUtc = (to >= from ? Utc(to + 1) : Utc(to)).AddSeconds(-1)
            });

        /// <summary>
        /// One item per day, with a fixed Price of 10 and BelongDate at the start of that day; a
        /// postponed item also records NegativeBelongDate 30 days earlier.
        /// </summary>
        private SubscriptionItem Item(Guid subscriptionId, int day, SubscriptionItemStatus state, decimal? amount, bool refundable = true, bool postponed = false) =>
            Seed(new SubscriptionItem
            {
                TenantId = TenantId, SubscriptionId = subscriptionId, Name = D(day), State = state, Amount = amount, Price = 10, Refundable = refundable,
                BelongDate = Utc(day), NegativeBelongDate = postponed ? Utc(day - 30) : null
            });

        [Fact]
        public async Task Subscribing_lists_the_payment_figures_and_the_lookups()
        {
            var admin = Login("admin", TenantId, Grants);
            var user = AddUser("zs", TenantId, "San", "Zhang");
            var resource = SeedResource("Room101");
            var service = Get<ISubscriptionsAppService>();

            // Amount 1 is replaced by the resource Price of 300 because IsAllowAmountNotEqual is
            // not set, while the second subscription below keeps 250 with the flag set.
            var created = await service.CreateAsync(new SubscriptionCreateDto { ResourceId = resource.Id, AppUserId = user.Id, Amount = 1 });
            // Name joins surname, given name, user name and resource Name, e.g.
            // "ZhangSan(zs)-Room101", and DisplayName uses the resource DisplayName "Room101!".
            Assert.Equal(("ZhangSan(zs)-Room101", "ZhangSan(zs)-Room101!", 300m, TenantId), (created.Name, created.DisplayName, created.Amount, created.TenantId));
            var first = await service.GetLatestChangeAsync(created.Id);
            // Creating a subscription also writes a first change, Subscribed for reason Subscribe,
            // credited to the logged-in admin.
            Assert.Equal((SubscriptionStatus.Subscribed, SubscriptionChangeReason.Subscribe, admin.Id), (first.State, first.ChangeReason, first.CreatorId));

            var twice = await Assert.ThrowsAsync<UserFriendlyException>(() => service.CreateAsync(new SubscriptionCreateDto { ResourceId = resource.Id, AppUserId = user.Id }));
            Assert.Equal("One user cannot subscribe to the same resource twice.", twice.Message);
            Assert.Equal("The Resource field is required.", (await Assert.ThrowsAsync<UserFriendlyException>(() => service.CreateAsync(new SubscriptionCreateDto { AppUserId = user.Id }))).Message);
            Assert.Equal("The AppUser field is required.", (await Assert.ThrowsAsync<UserFriendlyException>(() => service.CreateAsync(new SubscriptionCreateDto { ResourceId = resource.Id }))).Message);
            // An AppUserId with no user behind it fails as not found rather than with a validation
            // message.
            await Assert.ThrowsAsync<EntityNotFoundException>(() => service.CreateAsync(new SubscriptionCreateDto { ResourceId = resource.Id, AppUserId = Guid.NewGuid() }));
            var other = await service.CreateAsync(new SubscriptionCreateDto { ResourceId = SeedResource("Piano").Id, AppUserId = user.Id, IsAllowAmountNotEqual = true, Amount = 250 });
            Assert.Equal(250m, other.Amount);

            // Days -10 to 20 paid 310 make 31 days at 10 a day; the NotPaid period after them is
            // not part of the total 310 or the 31 valid days.
            Pay(created.Id, -10, 20, 310);
            Pay(created.Id, 21, 30, 100, SubscriptionPaymentStatus.NotPaid);
            Item(created.Id, 1, SubscriptionItemStatus.Pending, 10);
            Item(created.Id, 2, SubscriptionItemStatus.Consumed, 10);

            // The window from day 1 to day 5 drives the CurrentCumulativePayment figures of the
            // row.
            var page = await service.GetListAsync(new GetSubscriptionsInput
            {
                AppUserId = user.Id, ResourceId = resource.Id, CurrentCumulativePaymentBeginDate = Today.AddDays(1), CurrentCumulativePaymentEndDate = Today.AddDays(5)
            });
            var row = Assert.Single(page.Items);
            Assert.Equal(1, page.TotalCount);
            Assert.Equal(("$310.00", 31d, 110m, 16d), (row.TotalPaymentAmountString, row.TotalValidDays, row.CumulativePaymentAmount, row.CumulativePaymentValidItems));
            // Within the window, 5 days at the paid rate of 10 give 50, and the remark is the
            // window written as D(1)~D(5).
            Assert.Equal((50m, 5d, 5d, 5d, $"{D(1)}~{D(5)}"), (row.CurrentCumulativePaymentAmount, row.CurrentCumulativePaymentSpanDays,
                row.CurrentCumulativePaymentValidDays, row.CurrentCumulativePaymentRefundableDays, row.CurrentCumulativePaymentValidDaysRemark));
            // The reported daily price is 10, from the payment (310 / 31), not the resource's
            // DailyPrice of 12.
            Assert.Equal((10m, "zs", "Room101 type", "admin"), (row.CurrentResourceDailyPrice, row.AppUser!.UserName, row.ResourceType!.DisplayName, row.Subscription.Creator!.UserName));
            // Without a window, the span is 0 days.
            Assert.Equal(0d, (await service.GetListAsync(new GetSubscriptionsInput { ResourceId = resource.Id })).Items[0].CurrentCumulativePaymentSpanDays);

            var detail = await service.GetWithNavigationPropertiesAsync(created.Id);
            Assert.Equal((200m, 10m, "$10.00"), (detail.CurrentCumulativePaymentAmount, detail.SubscriptionRefundableAmount, detail.SubscriptionRefundableAmountString));
            // Switching to the neutral "en" culture still yields the same dollar text.
            CultureInfo.CurrentCulture = new CultureInfo("en");
            Assert.Equal("$310.00", (await service.GetListAsync(new GetSubscriptionsInput { ResourceId = resource.Id })).Items[0].TotalPaymentAmountString);
            Assert.Equal(created.Name, (await service.GetAsync(created.Id)).Name);

            // The filter "Room" matches Room101 and its type, but not the Piano resource seeded
            // above.
            Assert.Equal(resource.Id, Assert.Single((await service.GetResourceLookupAsync(new LookupRequestDto { Filter = "Room" })).Items).Id);
            Assert.Equal("Room101 type", Assert.Single((await service.GetResourceTypeLookupAsync(new LookupRequestDto { Filter = "Room" })).Items).DisplayName);
            Assert.Equal(user.Id, Assert.Single((await service.GetAppUserLookupAsync(new LookupRequestDto { Filter = "ZhangSan" })).Items).Id);
        }

        [Fact]
        public async Task Editing_records_changes_and_guards_dates_and_amounts()
        {
            // The clerk can list changes but lacks EC.Subscriptions.ModifySubscriptionDate.
            Login("clerk", TenantId, Grants.Append("EC.SubscriptionChanges").ToArray());
            var user = AddUser("zs", TenantId, "San", "Zhang");
            var room = SeedResource("Room101");
            var piano = SeedResource("Piano");
            var service = Get<ISubscriptionsAppService>();
            var subscription = await service.CreateAsync(new SubscriptionCreateDto { ResourceId = room.Id, AppUserId = user.Id });
            await service.CreateAsync(new SubscriptionCreateDto { ResourceId = piano.Id, AppUserId = user.Id });
            // Local builder that keeps resource and user fixed and varies only state, reason and
            // remark; it always requests a 10-day period and an amount of 999.
            SubscriptionUpdateDto Edit(SubscriptionStatus state, SubscriptionChangeReason reason, string? remark = null) => new()
            {
                ResourceId = room.Id, AppUserId = user.Id, IsActive = true, State = state, ChangeReason = reason, ChangeRemark = remark,
                IsAllowModifySubscriptionDate = true, SubscriptionBeginDate = Today, SubscriptionEndDate = Today.AddDays(9), Amount = 999
            };

            // Without the date permission, the requested end date and amount are not applied: the
            // end date stays null and the amount stays at the resource price of 300.
            var suspended = await service.UpdateAsync(subscription.Id, Edit(SubscriptionStatus.Suspended, SubscriptionChangeReason.Leave));
            Assert.Equal((SubscriptionStatus.Suspended, null, 300m), (suspended.State, suspended.SubscriptionEndDateUtc, suspended.Amount));
            await service.UpdateAsync(subscription.Id, Edit(SubscriptionStatus.Suspended, SubscriptionChangeReason.Leave, "holiday"));
            var latest = await service.GetLatestChangeAsync(subscription.Id);
            Assert.Equal((SubscriptionStatus.Suspended, SubscriptionChangeReason.Leave, "holiday"), (latest.State, latest.ChangeReason, latest.Remark));
            Assert.Equal(2, (await Get<ISubscriptionChangesAppService>().GetListAsync(new GetSubscriptionChangesInput { SubscriptionId = subscription.Id })).TotalCount);

            // Logging in again as admin with the date permission lets the same request change the
            // dates and, with IsAllowAmountNotEqual, the amount.
            Login("admin", TenantId, Grants.Append("EC.Subscriptions.ModifySubscriptionDate").ToArray());
            var edit = Edit(SubscriptionStatus.Canceled, SubscriptionChangeReason.CheckOut);
            edit.IsAllowAmountNotEqual = true;
            var canceled = await service.UpdateAsync(subscription.Id, edit);
            // Canceling clears IsActive; the end is Today+10 in UTC minus one second, the last
            // second of day 9, so Today to Today+9 covers 10 whole days.
            Assert.Equal((false, Today.ToUniversalTime(), Today.AddDays(10).ToUniversalTime().AddSeconds(-1), 999m),
                (canceled.IsActive, canceled.SubscriptionBeginDateUtc, canceled.SubscriptionEndDateUtc, canceled.Amount));
            Assert.Equal(SubscriptionChangeReason.CheckOut, (await service.GetLatestChangeAsync(subscription.Id)).ChangeReason);

            edit.ResourceId = piano.Id;
            // This user already subscribes to Piano, so moving this subscription there is
            // rejected.
            await Assert.ThrowsAsync<UserFriendlyException>(() => service.UpdateAsync(subscription.Id, edit));

            // For the Suspended state the list offers Suspend, Leave and Sickness with the passed
            // reason marked selected, while Subscribed offers a single reason.
            var reasons = service.GetChangeReasons((int)SubscriptionStatus.Suspended, (int)SubscriptionChangeReason.Leave).ChangeReasons;
            Assert.Equal(new[] { "Suspend", "Leave", "Sickness" }, reasons.Select(x => x.DisplayText));
            Assert.Equal("21", Assert.Single(reasons, x => x.IsSelected).Value);
            Assert.Equal("10", Assert.Single(service.GetChangeReasons((int)SubscriptionStatus.Subscribed, null).ChangeReasons).Value);

            await service.DeleteAsync(subscription.Id);
            await Assert.ThrowsAsync<EntityNotFoundException>(() => service.GetAsync(subscription.Id));
        }

        [Fact]
        public async Task Extension_prerequisite_settles_up_to_the_checkout_day()
        {
            Login("admin", TenantId, Grants);
            var resource = SeedResource("Room101", dailyPrice: 12);
            // Each call seeds a new user and a subscription paid from day -10 through its end on
            // day 9, 200 over 20 days or 10 a day; a Student with a checkout date is added only
            // when checkOutDay is given.
            async Task<ExtendSubscriptionDto> Prerequisite(int? checkOutDay)
            {
                // Appending the day keeps user names distinct across calls; with null the name is
                // just "u".
                var user = AddUser("u" + checkOutDay, TenantId);
                var subscription = Seed(new Subscription { TenantId = TenantId, Name = "s", AppUserId = user.Id, ResourceId = resource.Id, SubscriptionEndDateUtc = Utc(10).AddSeconds(-1) });
                Pay(subscription.Id, -10, 9, 200);
                if (checkOutDay != null)
                {
                    Seed(new Student { TenantId = TenantId, Name = "Zhang San", AppUserId = user.Id, CheckOutDate = Today.AddDays(checkOutDay.Value) });
                }
                return await Get<ISubscriptionsAppService>().GetExtendSubscriptionPrerequisiteAsync(subscription.Id);
            }

            var leaving = await Prerequisite(4);
            // Checkout on day 4 leaves days 5 to 9 paid but unused, so 5 days at the paid rate of
            // 10 give -5 days and -50.
            Assert.Equal((-5, -50m), (leaving.ExtendDays, leaving.Amount));
            Assert.StartsWith($"Up to the checkout day {Today.AddDays(4):D}: -5 day(s) to extend", leaving.Note);
            Assert.Contains("CurrentCumulativePaymentValidDays : 5, CurrentResourceDailyPrice : 10.0, CurrentCumulativePaymentAmount : 50.0 )", leaving.Note);
            var staying = await Prerequisite(14);
            // Checkout on day 14 needs days 10 to 14, and 5 days at the resource DailyPrice of 12
            // give 60, so extending uses the resource price while shortening uses the paid rate.
            Assert.Equal((5, 60m), (staying.ExtendDays, staying.Amount));
            var noStudent = await Prerequisite(null);
            // With no student record there is nothing to settle: zero days, zero amount and no
            // note.
            Assert.Equal((0, 0m, null), (noStudent.ExtendDays, noStudent.Amount, noStudent.Note));
        }

        [Fact]
        public async Task The_list_is_exported_to_excel_and_downloaded_by_its_token()
        {
            Login("admin", TenantId, Grants);
            var user = AddUser("zs", TenantId, "San", "Zhang");
            var service = Get<ISubscriptionsAppService>();
            var subscription = await service.CreateAsync(new SubscriptionCreateDto { ResourceId = SeedResource("Room101").Id, AppUserId = user.Id });
            // Days 0 to 9 paid 100, which is 10 a day.
            Pay(subscription.Id, 0, 9, 100);
            Item(subscription.Id, 1, SubscriptionItemStatus.Pending, 10);

            // The export returns a FileDto naming a temp file, and its content is fetched
            // separately through ITempFileAppService.
            var file = await service.GetListToExcelAsync(new GetSubscriptionsInput { CurrentCumulativePaymentBeginDate = Today, CurrentCumulativePaymentEndDate = Today.AddDays(4) });
            var download = await Get<ITempFileAppService>().GetFileWithBytesAsync(file);
            Assert.Equal(("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file.FileName), (download.MimeType, download.FileName));
            var row = (IDictionary<string, object>)Assert.Single(new MemoryStream(download.Content!).Query(useHeaderRow: true));
            // Each row has 21 columns; enum and bool values come out as text such as "Subscribed"
            // and "No", and the user column holds "ZhangSan" without the user name.
            Assert.Equal(21, row.Count);
            Assert.Equal(("ZhangSan", "Subscribed", "No", 100d, 5d, 1d, 10d), ((string)row["User"], (string)row["State"], (string)row["IsInTrialPeriod"],
                Convert.ToDouble(row["TotalPaymentAmount"]), Convert.ToDouble(row["CurrentCumulativePaymentSpanDays"]),
                Convert.ToDouble(row["CurrentCumulativePaymentValidDays"]), Convert.ToDouble(row["CurrentCumulativePaymentAmount"])));

            var stream = await Get<ITempFileAppService>().GetFileWithStreamAsync(file);
            Assert.Equal((download.Content!.Length, file.FileName), (stream.ContentLength, stream.FileName));
            // An unknown file gives null Content from the bytes call, but the stream call throws
            // EntityNotFoundException.
            Assert.Null((await Get<ITempFileAppService>().GetFileWithBytesAsync(new FileDto("x.xlsx", "t"))).Content);
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Get<ITempFileAppService>().GetFileWithStreamAsync(new FileDto("x.xlsx", "t")));
        }

        [Fact]
        public async Task Payment_figures_follow_rollbacks_postponements_and_valid_items()
        {
            Login("admin", TenantId, Grants);
            var resource = SeedResource("Room101", dailyPrice: 12);
            // The user id points at no user; only the payment manager is called here.
            var subscription = Seed(new Subscription { TenantId = TenantId, Name = "s", AppUserId = Guid.NewGuid(), ResourceId = resource.Id });
            // With no payments yet, the daily price falls back to the resource's 12.
            Assert.Equal(12m, (await Get<ISubscriptionPaymentManager>().GetSubscriptionCurrentCumulativePaymentAmountAsync(TenantId, subscription.Id, null, null)).ResourceDailyPrice);

            // Seeded periods are days -3 to 6 paid 100 (10 a day), a reversed period from 6 back
            // to 4 taking back 30, a zero-amount period on days 17 and 18, and a Cancelled 500
            // that counts nowhere.
            Pay(subscription.Id, -3, 6, 100);
            Pay(subscription.Id, 6, 4, -30, SubscriptionPaymentStatus.Succeeded);
            var move = Pay(subscription.Id, 17, 18, 0);
            Pay(subscription.Id, 30, 39, 500, SubscriptionPaymentStatus.Cancelled);
            // Pay takes no postponement fields, so the row is loaded through the ECDbContext of a
            // new scope, edited and saved.
            NewScope();
            var db = Get<Zaltavan.EC.EntityFrameworkCore.ECDbContext>();
            // The negative range covers days -3 and -2, which this zero-amount payment takes away
            // in exchange for days 17 and 18, and the payment is marked not refundable.
            var postponement = db.SubscriptionPayments.Single(x => x.Id == move.Id);
            (postponement.NegativeResourceBeginDateUtc, postponement.NegativeResourceEndDateUtc, postponement.Refundable) = (Utc(-3), Utc(-1).AddSeconds(-1), false);
            db.SaveChanges();
            Item(subscription.Id, -1, SubscriptionItemStatus.Pending, 10);
            Item(subscription.Id, 0, SubscriptionItemStatus.Consumed, 10);
            Item(subscription.Id, 17, SubscriptionItemStatus.Pending, 0, postponed: true);
            Item(subscription.Id, 2, SubscriptionItemStatus.Refunded, -10);
            Item(subscription.Id, 3, SubscriptionItemStatus.Pending, 0);
            var manager = Get<ISubscriptionPaymentManager>();

            // The 100 paid minus the 30 taken back gives 70; the Cancelled 500 is left out.
            Assert.Equal(70m, await manager.GetSubscriptionTotalPaymentAmountAsync(TenantId, subscription.Id));
            Assert.Equal(20m, await manager.GetSubscriptionCumulativePaymentAmountAsync(TenantId, subscription.Id));
            var all = await manager.GetSubscriptionCurrentCumulativePaymentAmountAsync(TenantId, subscription.Id, null, null);
            // Days -3 to 6 are 10 days; the rollback removes days 4 to 6, leaving -3 to 3, and the
            // postponement swaps -3 and -2 for 17 and 18, so -1 to 3 plus 17 to 18 make 7 valid
            // days, as the remark lists, and day -1 to day 18 spans 20 days.
            Assert.Equal((7, 20, 70m, 10m, $"{D(-1)}~{D(3)}, {D(17)}~{D(18)}", 7), (all.ValidDays, all.SpanDays, all.Amount, all.ResourceDailyPrice, all.ValidDaysRemark, all.RefundableDays));
            // The refundable item days are -1 and 17, and 2 days at 10 a day give the refundable
            // 20.
            Assert.Equal((30m, 3, 2, 20m, $"{D(-1)}, {D(17)}"), (all.AmountBySubscriptionItems, all.ValidDaysBySubscriptionItems,
                all.RefundableDaysBySubscriptionItems, all.RefundableAmountBySubscriptionItems, all.RefundableDaysRemarkBySubscriptionItems));
            // The window starts at noon of day 3 yet still counts day 3: days 3 to 17 span 15, of
            // which only days 3 and 17 are valid, giving 2 × 10 = 20, and CumulativeValidDays 6
            // counts the valid days -1 to 3 plus 17, up to the window end.
            var window = await manager.GetSubscriptionCurrentCumulativePaymentAmountAsync(TenantId, subscription.Id, Today.AddDays(3).AddHours(12), Today.AddDays(17));
            Assert.Equal((15, 2, 20m, 6, Today.AddDays(17)), (window.SpanDays, window.ValidDays, window.Amount, window.CumulativeValidDays, window.EndDate!.Value));
        }
    }
}
