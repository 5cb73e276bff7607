/*
 * Exercises the subscription item application service and its manager against seeded
 * subscriptions, payments and items. It covers listing and summaries, create, update and delete
 * with permissions and concurrency, batch creation from payments, bulk updates, consumption and
 * its undo, and Excel export. Seed helpers write subscriptions, payments and items directly, with
 * dates at UTC midnight from D, while Batch and Items go through the service so each test sees
 * what the service produced. Items lists by belong date, which gives later assertions a fixed day
 * order. Login switches the current user and grants, so permission checks and creator or modifier
 * names follow whichever login came last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Xunit;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Subscriptions;
using Zaltavan.School.Staffs;
using Mode = Zaltavan.EC.Subscriptions.SubscriptionConsumingMode;
using St = Zaltavan.EC.Subscriptions.SubscriptionItemStatus;

namespace Zaltavan.EC.Tests.Subscriptions
{
    public class SubscriptionItemsServiceTests : ECTestBase
    {
        /// <summary>
        /// Full grant set; the viewer login gets only the first entry, read access, and so cannot
        /// delete.
        /// </summary>
        private static readonly string[] Grants = { "EC.SubscriptionItems", "EC.SubscriptionItems.Create", "EC.SubscriptionItems.Edit", "EC.SubscriptionItems.Delete" };
        /// <summary>
        /// Dates are UTC midnight, so expected start times and item names convert them to local
        /// time wherever the service does.
        /// </summary>
        private static DateTime D(int y, int m, int d) => new(y, m, d, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Resolved on each use, so it runs under whichever user logged in last.
        /// </summary>
        private ISubscriptionItemsAppService Service => Get<ISubscriptionItemsAppService>();

        /// <summary>
        /// RemainingCount starts equal to Count, so session tests can watch it move as items are
        /// consumed or restored.
        /// </summary>
        private Subscription SeedSubscription(string name, Guid userId, Resource resource, SubscriptionType type = SubscriptionType.FixedDuration, int? count = null) =>
            Seed(new Subscription { TenantId = TenantId, Name = name, AppUserId = userId, ResourceId = resource.Id, SubscriptionType = type, Count = count, RemainingCount = count });

        private Resource Res(string name, decimal? daily = null) => Seed(new Resource { TenantId = TenantId, Name = name, DailyPrice = daily });

        /// <summary>
        /// Refundable only when the amount is positive. The negative range names days the payment
        /// gives up, as when days are moved to a new range.
        /// </summary>
        private SubscriptionPayment SeedPayment(Subscription s, decimal actualAmount, DateTime? begin = null, DateTime? end = null, DateTime? negBegin = null, DateTime? negEnd = null, int? sessions = null) =>
            Seed(new SubscriptionPayment
            {
                TenantId = TenantId, SubscriptionId = s.Id, AppUserId = s.AppUserId, Amount = actualAmount, ActualAmount = actualAmount, SubscriptionCount = sessions,
                ResourceBeginDateUtc = begin, ResourceEndDateUtc = end, NegativeResourceBeginDateUtc = negBegin, NegativeResourceEndDateUtc = negEnd, Refundable = actualAmount > 0
            });

        /// <summary>
        /// EndTime is the last second of the day; without a day, all three dates stay null, as for
        /// session items.
        /// </summary>
        private SubscriptionItem SeedItem(Subscription s, string name, St state, decimal? amount, decimal? price = null, DateTime? day = null,
            DateTime? negativeDay = null, bool refundable = false, decimal? consumedAmount = null, decimal? refundAmount = null) =>
            Seed(new SubscriptionItem
            {
                TenantId = TenantId, SubscriptionId = s.Id, ConsumerId = s.AppUserId, ResourceId = s.ResourceId, Name = name, State = state, Amount = amount, Price = price,
                StartTime = day, EndTime = day?.AddDays(1).AddSeconds(-1), BelongDate = day, NegativeBelongDate = negativeDay, Refundable = refundable,
                ConsumedAmount = consumedAmount, RefundAmount = refundAmount
            });

        /// <summary>
        /// Returns the number of items the service reports for this payment.
        /// </summary>
        private Task<int> Batch(Subscription s, Guid? paymentId) => Service.BatchCreateAsync(new SubscriptionItemBatchCreateDto { SubscriptionId = s.Id, SubscriptionPaymentId = paymentId });

        /// <summary>
        /// Lists up to 100 items sorted by belong date, so assertions can index them in day order.
        /// </summary>
        private async Task<List<SubscriptionItemDto>> Items(Subscription s) =>
            (await Service.GetListAsync(new GetSubscriptionItemsInput { SubscriptionId = s.Id, Sorting = "belongDate", MaxResultCount = 100 })).Items.Select(i => i.SubscriptionItem).ToList();

        [Fact]
        public async Task Items_are_listed_with_users_and_summarised_and_looked_up()
        {
            var admin = Login("admin", TenantId, Grants);
            var student = AddUser("zs", TenantId);
            var gym = Res("Gym");
            var s = SeedSubscription("zs-gym", student.Id, gym);
            // Six items, one per day, in different states. Two are pending (one with amount 100,
            // one replacement with amount 0 and price 50); the rest are consumed, canceled,
            // refunded and confirmed.
            SeedItem(s, "1", St.Pending, 100, 100, D(2030, 1, 1), refundable: true);
            var consumed = SeedItem(s, "2", St.Consumed, 100, 100, D(2030, 1, 2), consumedAmount: 100);
            SeedItem(s, "3", St.Pending, 0, 50, D(2030, 1, 3), D(2029, 1, 3), refundable: true);
            SeedItem(s, "4", St.Canceled, null, 100, D(2030, 1, 4));
            SeedItem(s, "5", St.Refunded, -100, 100, D(2030, 1, 5), refundAmount: 100);
            SeedItem(s, "6", St.Confirmed, null, 100, D(2030, 1, 6));

            // Page size 2 sorted by belong date descending: TotalCount still counts all six, while
            // only days 6 and 5 are returned.
            var page = await Service.GetListAsync(new GetSubscriptionItemsInput { SubscriptionId = s.Id, Sorting = "belongDate desc", MaxResultCount = 2 });
            Assert.Equal(6, page.TotalCount);
            Assert.Equal(new[] { "6", "5" }, page.Items.Select(i => i.SubscriptionItem.Name));
            var first = page.Items[0];
            // Each row carries the consumer, the creator (the admin logged in while seeding) and
            // the resource.
            Assert.Equal(("zs", "admin", "Gym"), (first.Consumer!.UserName, first.SubscriptionItem.Creator!.UserName, first.Resource!.Name));
            // Stored UTC times come back converted to local time with Local kind.
            Assert.Equal((D(2030, 1, 6).ToLocalTime(), DateTimeKind.Local), (first.StartTime!.Value, first.StartTime!.Value.Kind));

            var summary = await Service.GetSummaryAsync(new GetSubscriptionItemsInput { SubscriptionId = s.Id });
            Assert.Equal((6, 3, 3, 250m), (summary.TotalItems, summary.TotalValidItems, summary.CumulativeValidItems, summary.Amount));
            // The refundable items are the two pending ones, 100 + 0 = 100; the single consumed
            // item carries an amount of 100.
            Assert.Equal((2, 100m, 1, 1, 0, 100m), (summary.RefundableItems, summary.RefundableAmount, summary.ConsumedItems, summary.ConsumedWithAmountItems, summary.ConsumedWithZeroAmountItems, summary.ConsumedAmount));
            // The pending pair splits into one with an amount and one with zero amount.
            Assert.Equal((2, 1, 1, 150m), (summary.PendingItems, summary.PendingWithAmountItems, summary.PendingWithZeroAmountItems, summary.PendingAmount));
            // The refunded total comes from RefundAmount 100, not from its Amount of -100; the
            // canceled item has no amount, so its total is 0.
            Assert.Equal((1, 100m, 0, 1, 0m), (summary.RefundedItems, summary.RefundedAmount, summary.VoidedItems, summary.CanceledItems, summary.CanceledAmount));

            Assert.Equal("2", (await Service.GetAsync(consumed.Id)).Name);
            Assert.Equal("zs-gym", (await Service.GetWithNavigationPropertiesAsync(consumed.Id)).Subscription!.Name);
            // Lookups filter by name text: "gym" finds the single subscription named zs-gym, and
            // "Gy" finds the Gym resource.
            Assert.Equal(s.Id, Assert.Single((await Service.GetSubscriptionLookupAsync(new LookupRequestDto { Filter = "gym" })).Items).Id);
            Assert.Equal(gym.Id, Assert.Single((await Service.GetResourceLookupAsync(new LookupRequestDto { Filter = "Gy" })).Items).Id);
        }

        [Fact]
        public async Task An_item_is_created_updated_checked_and_deleted()
        {
            var admin = Login("admin", TenantId, Grants);
            var s = SeedSubscription("s", admin.Id, Res("Gym"));
            var payment = SeedPayment(s, 100);

            // Without a subscription id, create fails validation with a user-facing message.
            var missing = await Assert.ThrowsAsync<UserFriendlyException>(() => Service.CreateAsync(new SubscriptionItemCreateDto { Name = "x" }));
            Assert.Equal("The Subscription field is required.", missing.Message);
            var item = await Service.CreateAsync(new SubscriptionItemCreateDto { SubscriptionId = s.Id, SubscriptionPaymentId = payment.Id, ConsumerId = admin.Id, Name = "extra", Price = 50 });
            // Existence is checked by subscription and payment pair; an unknown payment id gives
            // false.
            Assert.True(await Service.IsExistingAsync(new SubscriptionItemExistingDto { SubscriptionId = s.Id, SubscriptionPaymentId = payment.Id }));
            Assert.False(await Service.IsExistingAsync(new SubscriptionItemExistingDto { SubscriptionId = s.Id, SubscriptionPaymentId = Guid.NewGuid() }));
            Assert.True(await Get<SubscriptionItemManager>().IsExistingAsync(s.Id, payment.Id));

            var update = new SubscriptionItemUpdateDto { SubscriptionId = s.Id, ConsumerId = admin.Id, Name = "extra 2", Price = 60, ConcurrencyStamp = "stale" };
            // A concurrency stamp that does not match is rejected; retrying with the stamp
            // returned by create succeeds.
            await Assert.ThrowsAsync<UserFriendlyException>(() => Service.UpdateAsync(item.Id, update));
            update.ConcurrencyStamp = item.ConcurrencyStamp;
            await Service.UpdateAsync(item.Id, update);
            var listed = Assert.Single((await Service.GetListAsync(new GetSubscriptionItemsInput { SubscriptionId = s.Id })).Items).SubscriptionItem;
            // The modifier is the admin who made the update.
            Assert.Equal(("extra 2", 60m, "admin"), (listed.Name, listed.Price!.Value, listed.Modifier!.UserName));

            Login("viewer", TenantId, "EC.SubscriptionItems");
            // The viewer holds only the read permission, so delete is refused; a user with the
            // full grant set can delete, and afterwards Get throws not found.
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Service.DeleteAsync(item.Id));
            Login("admin2", TenantId, Grants);
            await Service.DeleteAsync(item.Id);
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Service.GetAsync(item.Id));
        }

        [Fact]
        public async Task Batch_create_gives_a_day_per_paid_day_and_an_item_per_paid_session()
        {
            var admin = Login("admin", TenantId, Grants);
            // The resource's daily price is 120, which is what each new day item gets.
            var s = SeedSubscription("gym", admin.Id, Res("Gym", 120));
            // An old pending item from 2020, priced 90, shows what a batch does to past pending
            // days.
            var past = SeedItem(s, "old", St.Pending, 90, 90, D(2020, 1, 1));
            var payment = SeedPayment(s, 360, D(2030, 1, 1), D(2030, 1, 3));

            // Without a payment nothing is created.
            Assert.Equal(0, await Batch(s, null));
            // Three paid days, 1 to 3 January 2030, give three items; Skip(1) drops the old item
            // because it sorts first by date.
            Assert.Equal(3, await Batch(s, payment.Id));
            var days = (await Items(s)).Skip(1).ToList();
            // Names are the subscription name plus each day's local date.
            Assert.Equal(new[] { D(2030, 1, 1), D(2030, 1, 2), D(2030, 1, 3) }.Select(d => $"gym-{d.ToLocalTime():yyyy-MM-dd}"), days.Select(d => d.Name));
            Assert.All(days, d => Assert.Equal((St.Pending, Mode.AllDay, 120m, 120m, 120m, true, payment.Id),
                (d.State, d.ConsumingMode, d.Price!.Value, d.Amount!.Value, d.OriginalPrice!.Value, d.Refundable, d.SubscriptionPaymentId!.Value)));
            Assert.Equal((D(2030, 1, 2), D(2030, 1, 2).AddDays(1).AddSeconds(-1), D(2030, 1, 2)), (days[1].StartTime!.Value, days[1].EndTime!.Value, days[1].BelongDate!.Value));
            var old = await Service.GetAsync(past.Id);
            // The batch also consumes the past pending item, setting its amount to the daily price
            // of 120 and stamping its EndTime as the consumption time.
            Assert.Equal((St.Consumed, 120m, 120m, old.EndTime, false), (old.State, old.Amount!.Value, old.ConsumedAmount!.Value, old.ConsumedDateTime, old.Refundable));

            // Running the same payment again still reports 3 but adds nothing: four items in all,
            // the old one plus three days.
            Assert.Equal(3, await Batch(s, payment.Id));
            Assert.Equal(4, (await Items(s)).Count);

            // Price 1000 for 10 units gives 100 per session; items come out at 100, not at the
            // hourly 90.
            var piano = Seed(new Resource { TenantId = TenantId, Name = "Piano", Price = 1000, PriceAllowedResourceQuantity = 10, HourlyPrice = 90 });
            var card = SeedSubscription("piano", admin.Id, piano, SubscriptionType.Session, 10);
            // Four paid sessions give four items, and a payment of zero sessions gives none.
            Assert.Equal(4, await Batch(card, SeedPayment(card, 400, sessions: 4).Id));
            Assert.Equal(0, await Batch(card, SeedPayment(card, 50, sessions: 0).Id));
            var lessons = (await Items(card)).OrderBy(i => i.Name).ToList();
            // The four items are numbered 7 to 10 out of the 10-session count; string order puts
            // piano-10 first.
            Assert.Equal(new[] { "piano-10", "piano-7", "piano-8", "piano-9" }, lessons.Select(i => i.Name));
            // Session items have no start time and take 100 each.
            Assert.All(lessons, l => Assert.Equal((Mode.Session, SubscriptionItemType.Regular, 100m, 100m, (DateTime?)null), (l.ConsumingMode, l.SubscriptionItemType, l.Amount!.Value, l.OriginalPrice!.Value, l.StartTime)));
        }

        [Fact]
        public async Task Batch_create_postpones_rolls_back_and_refunds_days()
        {
            var admin = Login("admin", TenantId, Grants);
            var s = SeedSubscription("gym", admin.Id, Res("Gym", 120));
            // Four paid days, 1 to 4 January, at 480 / 4 = 120 each.
            await Batch(s, SeedPayment(s, 480, D(2030, 1, 1), D(2030, 1, 4)).Id);

            // A zero payment moving 3 and 4 January to 1 and 2 February creates two items. In day
            // order the list becomes Jan 1, 2, 3, 4, Feb 1, 2.
            Assert.Equal(2, await Batch(s, SeedPayment(s, 0, D(2030, 2, 1), D(2030, 2, 2), D(2030, 1, 3), D(2030, 1, 4)).Id));
            var items = await Items(s);
            Assert.Equal(6, items.Count);
            // The given-up January days are canceled with no amount. The February replacements
            // have amount 0 and point back at the January days through NegativeBelongDate.
            Assert.All(items.Skip(2).Take(2), i => Assert.Equal((St.Canceled, null), (i.State, i.Amount)));
            Assert.Equal((0m, D(2030, 1, 3), D(2030, 1, 4)), (items[4].Amount!.Value, items[4].NegativeBelongDate!.Value, items[5].NegativeBelongDate!.Value));
            var summary = await Service.GetSummaryAsync(new GetSubscriptionItemsInput { SubscriptionId = s.Id });
            // The move leaves four valid items and the total at 480, with the two canceled days
            // counted apart.
            Assert.Equal((4, 480m, 2), (summary.TotalValidItems, summary.Amount, summary.CanceledItems));

            // Sending the same move with the February range given end-first reports two items and
            // leaves the February replacements voided with no amount.
            Assert.Equal(2, await Batch(s, SeedPayment(s, 0, D(2030, 2, 2), D(2030, 2, 1), D(2030, 1, 3), D(2030, 1, 4)).Id));
            Assert.All((await Items(s)).Skip(4), i => Assert.Equal((St.Voided, null), (i.State, i.Amount)));

            // A -240 payment over 1 and 2 January, with the range given end-first, refunds two
            // days at -240 / 2 = -120 each without adding items.
            Assert.Equal(2, await Batch(s, SeedPayment(s, -240, D(2030, 1, 2), D(2030, 1, 1)).Id));
            items = await Items(s);
            Assert.Equal(6, items.Count);
            // Refunded days carry the negative amount and a positive RefundAmount of 120, and are
            // no longer refundable.
            Assert.All(items.Take(2), i => Assert.Equal((St.Refunded, -120m, 120m, false), (i.State, i.Amount!.Value, i.RefundAmount!.Value, i.Refundable)));
        }

        [Fact]
        public async Task Items_are_bulk_updated_by_ids()
        {
            var admin = Login("admin", TenantId, Grants);
            var s = SeedSubscription("s", admin.Id, Res("Gym"));
            var a = SeedItem(s, "a", St.Pending, 100, 100, D(2030, 1, 1));
            var b = SeedItem(s, "b", St.Pending, 100, 100, D(2030, 1, 2));
            var c = SeedItem(s, "c", St.Pending, 100, 100, D(2030, 1, 3));

            // Ids are passed as one comma-separated string; two ids update two items.
            Assert.Equal(2, await Service.BulkUpdateAsync($"{a.Id},{b.Id}", new SubscriptionItemBulkUpdateDto { State = St.Confirmed, Location = "Hall", Price = 80, Refundable = true }));
            // A blank id string updates nothing.
            Assert.Equal(0, await Service.BulkUpdateAsync(" ", new SubscriptionItemBulkUpdateDto()));
            var items = await Items(s);
            // Price changes to 80 but Amount stays 100, and item c is untouched.
            Assert.Equal(new[] { (St.Confirmed, "Hall", 80m, 100m), (St.Confirmed, "Hall", 80m, 100m), (St.Pending, null, 100m, 100m) },
                items.Select(i => (i.State, i.Location, i.Price!.Value, i.Amount!.Value)));
        }

        [Fact]
        public async Task Consuming_records_observers_and_publishes_and_undoing_logs_the_change()
        {
            var admin = Login("admin", TenantId, Grants);
            var teacher = Seed(new Staff { TenantId = TenantId, Name = "Teacher Wang", IsActive = true });
            var unit = Seed(new MeasureUnit { TenantId = TenantId, Name = "lesson" });
            // Four sessions for 400, so each item is worth 100.
            var piano = Seed(new Resource { TenantId = TenantId, Name = "Piano", DisplayName = "Piano lessons", Price = 400, PriceAllowedResourceQuantity = 4, MeasureUnitId = unit.Id });
            var card = SeedSubscription("piano", admin.Id, piano, SubscriptionType.Session, 4);
            // This is the recorder's list itself, so its count and indexes later reflect every
            // event published since.
            await Batch(card, SeedPayment(card, 400, sessions: 4).Id);
            var events = Get<EventRecorder>().Events;

            // Asks which pending item of this subscription should be consumed next.
            var next = await Service.GetConsumingSubscriptionItemAsync(card.Id);
            var at = new DateTime(2026, 5, 1, 9, 0, 0, DateTimeKind.Utc);
            // The second observer is empty and leaves no row, so only the teacher is recorded.
            var consumed = await Service.ConsumeAsync(next.Id, new SubscriptionItemConsumeDto
            {
                State = St.Consumed, ConsumingMode = Mode.Session, Location = "Room 1", ConsumedDateTime = at, StartTime = at, EndTime = at.AddHours(1),
                Observers = { new SubscriptionItemConsumeObserverDto { ObserverId = teacher.Id, ObserverRole = "Principal", CommissionMode = "CommissionByPercentage", Commission = 10 }, new SubscriptionItemConsumeObserverDto() }
            });
            Assert.Equal((St.Consumed, at, 100m, false), (consumed.State, consumed.ConsumedDateTime!.Value, consumed.ConsumedAmount!.Value, consumed.Refundable));
            var observer = Assert.Single(await Get<ISubscriptionItemObserverRepository>().GetListAsync());
            // Role Principal and mode CommissionByPercentage become flags on the observer row,
            // which also records the item's resource.
            Assert.Equal((next.Id, teacher.Id, true, false, true, 10m, piano.Id), (observer.SubscriptionItemId, observer.ObserverId, observer.IsPrincipal, observer.IsAssistant, observer.CommissionByPercentage, observer.Commission!.Value, observer.ResourceId!.Value));
            var done = Assert.IsType<SubscriptionItemConsumedEto>(Assert.Single(events));
            // One of the four sessions is consumed and three remain.
            Assert.Equal(("Piano lessons", "lesson", at, at.AddHours(1), "Room 1", 1, 3), (done.ResourceName, done.MeasureUnit, done.StartTime, done.EndTime, done.Location, done.ConsumedCount, done.RemainingCount));
            // Once consumed, that item is no longer offered as the next one.
            Assert.NotEqual(next.Id, (await Service.GetConsumingSubscriptionItemAsync(card.Id)).Id);
            async Task<int?> Remaining() => (await Get<ISubscriptionRepository>().GetAsync(card.Id)).RemainingCount;
            Assert.Equal(3, await Remaining());

            // Undo needs the item id in the request; without it the call fails.
            await Assert.ThrowsAsync<UserFriendlyException>(() => Service.UndoConsumeAsync(next.Id, new SubscriptionItemUndoConsumeDto()));
            var undone = await Service.UndoConsumeAsync(next.Id, new SubscriptionItemUndoConsumeDto { SubscriptionItemId = next.Id, Remark = "wrong student" });
            // Undo returns the item to pending, clears the consumption time and amount and makes
            // it refundable again. It also logs a change carrying the remark.
            Assert.Equal((St.Pending, null, null, true), (undone.State, undone.ConsumedDateTime, undone.ConsumedAmount, undone.Refundable));
            var change = Assert.Single(await Get<ISubscriptionItemChangeRepository>().GetListAsync());
            Assert.Equal((next.Id, SubscriptionItemChangeReason.UndoConsumed, "wrong student"), (change.SubscriptionItemId, change.ChangeReason, change.Remark));
            var back = Assert.IsType<SubscriptionItemUndoConsumeEto>(events[1]);
            // The undo event keeps the old consumption time and shows the count back at 4.
            Assert.Equal((at, "wrong student", St.Pending, 4), (back.ConsumedDateTime, back.Remark, back.State, back.RemainingCount));
            Assert.Equal(4, await Remaining());

            var ids = (await Items(card)).Select(i => i.Id.ToString()).ToList();
            // Bulk consume takes ids as strings. Consuming two items publishes two more events,
            // four in all, and leaves two sessions.
            Assert.Equal(2, await Service.BulkConsumeAsync(new SubscriptionItemBulkConsumeDto { Ids = ids.Take(2).ToList(), State = St.Consumed, ConsumingMode = Mode.Session }));
            Assert.Equal((4, 2), (events.Count, await Remaining()));
            // Bulk-consumed items are marked all-day and get a start time, though the request sets
            // none.
            Assert.Equal(2, (await Items(card)).Count(i => i.State == St.Consumed && i.IsAllDayEvent && i.StartTime != null));
        }

        [Fact]
        public async Task Consuming_follows_the_item_and_subscription_rules()
        {
            var admin = Login("admin", TenantId, Grants);
            var gym = Res("Gym");
            var card = SeedSubscription("card", admin.Id, gym, SubscriptionType.Session, 5);
            // A session item with no day; its Amount of 100 is what consuming records.
            var lesson = SeedItem(card, "lesson", St.Pending, 100, 100);
            var refunded = SeedItem(card, "refunded", St.Refunded, -100, 100);
            var manager = Get<SubscriptionItemManager>();

            // A refunded item cannot be consumed.
            await Assert.ThrowsAsync<UserFriendlyException>(() => manager.ConsumeAsync(refunded.Id, St.Consumed, Mode.Session, false, null, null, null, null, null, null, null));
            // Passing 90 as the last argument changes Price to 90, yet ConsumedAmount stays at the
            // Amount of 100. With no day, start and end take the consumption time.
            var item = await manager.ConsumeAsync(lesson.Id, St.Consumed, Mode.Session, false, null, null, null, null, null, null, 90);
            Assert.Equal((90m, 100m, item.ConsumedDateTime, item.ConsumedDateTime), (item.Price!.Value, item.ConsumedAmount!.Value, item.StartTime, item.EndTime));
            // Consuming an already consumed item again still applies the new location.
            await manager.ConsumeAsync(lesson.Id, St.Consumed, Mode.Session, false, "Room 2", null, null, null, null, null, null);
            // Switching to Confirmed clears the consumption time and amount but keeps the
            // location.
            item = await manager.ConsumeAsync(lesson.Id, St.Confirmed, Mode.Session, false, null, null, null, null, null, null, null);
            Assert.Equal((null, null, "Room 2"), (item.ConsumedDateTime, item.ConsumedAmount, item.Location));

            var days = SeedSubscription("days", admin.Id, gym);
            var othersDay = SeedItem(SeedSubscription("other days", admin.Id, gym), "other's day", St.Pending, 120, 120, D(2030, 1, 5));
            var moved = SeedItem(days, "moved", St.Pending, 120, 120, D(2030, 1, 5));
            // The replacement has amount 0 and gives up 5 January of the same subscription;
            // another subscription also has an item on 5 January.
            var replacement = SeedItem(days, "replacement", St.Pending, 0, 120, D(2030, 2, 1), D(2030, 1, 5));
            var consumed = await Service.ConsumeAsync(replacement.Id, new SubscriptionItemConsumeDto { State = St.Consumed, ConsumingMode = Mode.AllDay });
            // Consuming the replacement records the price of 120 rather than its zero amount, and
            // it starts on its own day, 1 February.
            Assert.Equal((120m, D(2030, 2, 1)), (consumed.ConsumedAmount!.Value, consumed.StartTime!.Value));
            // Only the same subscription's 5 January item is canceled; the other subscription's
            // item stays pending.
            Assert.Equal((St.Canceled, null), ((await Service.GetAsync(moved.Id)).State, (await Service.GetAsync(moved.Id)).Amount));
            Assert.Equal(St.Pending, (await Service.GetAsync(othersDay.Id)).State);
        }

        [Fact]
        public async Task Items_are_exported_to_excel_with_a_download_token()
        {
            var admin = Login("admin", TenantId, Grants);
            var s = SeedSubscription("zs-gym", admin.Id, Res("Gym"));
            SeedItem(s, "day 1", St.Pending, 100, 100, D(2030, 1, 1));
            SeedItem(s, "day 2", St.Consumed, 100, 100, D(2030, 1, 2));

            // Export needs a token obtained first; an unknown token is refused as an authorization
            // error.
            var token = await Service.GetDownloadTokenAsync();
            // Filtering on Consumed leaves only day 2.
            var file = await Service.GetListAsExcelFileAsync(new SubscriptionItemExcelDownloadDto { DownloadToken = token.Token, State = St.Consumed });
            Assert.Equal("SubscriptionItems.xlsx", file.FileName);
            // The sheet is read back using its header row, so cells are looked up by column name.
            var row = Assert.Single(file.GetStream().Query(useHeaderRow: true).Cast<IDictionary<string, object>>());
            Assert.Equal(("day 2", "zs-gym", "Gym"), ((string)row["Name"], (string)row["Subscription"], (string)row["Resource"]));
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Service.GetListAsExcelFileAsync(new SubscriptionItemExcelDownloadDto { DownloadToken = "unknown" }));
        }
    }
}
