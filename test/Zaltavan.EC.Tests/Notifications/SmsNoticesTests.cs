/*
 * These tests check the SMS texts the subscription code sends when payments are confirmed, when
 * the expiry jobs run and when subscription items are consumed or undone. They drive the
 * application services and jobs, then read back what RecordingSmsSender captured. Settings()
 * switches sending on and gives every template setting a value equal to its own id, so each
 * captured line names the setting that chose it. Subscriber seeds a student with contacts, Sms
 * drains the captured messages into one line each, and ToAll builds the three lines expected for
 * the student and the two primary contacts. Assertions compare whole lines in the order the
 * messages were sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EasyAbp.PaymentService.Payments;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Sms;
using Xunit;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Subscriptions;
using Zaltavan.EC.Subscriptions.BackgroundJobs;
using Zaltavan.School.Contacts;
using Zaltavan.School.Students;
using PPT = Zaltavan.EC.Payments.PaymentPeriodType;
using RPT = Zaltavan.EC.Payments.ResourcePaymentType;
using Mode = Zaltavan.EC.Subscriptions.SubscriptionConsumingMode;
using St = Zaltavan.EC.Subscriptions.SubscriptionItemStatus;

namespace Zaltavan.EC.Tests.Notifications
{
    /// <summary>The outside SMS service's test double (registered after the program's sender).</summary>
    public class RecordingSmsSender : ISmsSender, ISingletonDependency
    {
        /// <summary>
        /// Add locks this list, while Sms reads and clears it without a lock.
        /// </summary>
        public List<SmsMessage> Sent { get; } = new();
        public Task SendAsync(SmsMessage message) { lock (Sent) Sent.Add(message); return Task.CompletedTask; }
    }

    public class SmsNoticesTests : ECTestBase
    {
        // A template id is its setting's name without "EC.SmsSender.Subscription." and "TemplateId".
        private static readonly string[] Templates = { "CreatedToSubscriber/ContactPerson", "OneTimeOneDay.CreatedToSubscriber/ContactPerson", "ExtendedToSubscriber/ContactPerson",
            "RollbackExtendedToSubscriber/ContactPerson", "SubscriptionWillExpireNotifyToSubscriber/Parents", "SubscriptionExpiredNotifyToSubscriber/Parents",
            "SubscriptionItem.ConsumedNotifyToSubscriber/Parents", "SubscriptionItem.UndoConsumeNotifyToSubscriber/Parents" };

        public SmsNoticesTests() : base(Settings()) { }

        /// <summary>
        /// Each entry X/Y yields the ids X and XY, each with and without "_ByTimes", and every id
        /// is stored as its own value. For example, "CreatedToSubscriber/ContactPerson" gives
        /// CreatedToSubscriberTemplateId = CreatedToSubscriber and
        /// CreatedToSubscriberTemplateId_ByTimes = CreatedToSubscriber_ByTimes, plus the same two
        /// for CreatedToSubscriberContactPerson, so eight entries make 32 settings. The "Settings:"
        /// prefix is where ABP's configuration setting provider reads setting values.
        /// </summary>
        private static Dictionary<string, string?> Settings()
        {
            // The notify day count of 3 matches the "3 day(s)" that the will-expire job is
            // expected to send.
            var settings = new Dictionary<string, string?> { ["Settings:EC.SmsSender.Enabled"] = "true", ["Settings:EC.Subscription.SubscriptionExpireNotifyDayCount"] = "3" };
            foreach (var t in Templates)
                foreach (var id in new[] { "", t.Split('/')[1] }.Select(who => t.Split('/')[0] + who))
                    foreach (var suffix in new[] { "", "_ByTimes" })
                        settings[$"Settings:EC.SmsSender.Subscription.{id}TemplateId{suffix}"] = id + suffix;
            return settings;
        }

        /// <summary>
        /// Subscriber sets this to the last student it seeded, so a test can add more contacts to
        /// that student.
        /// </summary>
        private Guid _studentId;

        /// <summary>A student with two primary contacts (one already +86) and another; returns the student's user.</summary>
        private Guid Subscriber(string name = "zs", bool active = true)
        {
            var user = AddUser(name, TenantId);
            var student = Seed(new Student { TenantId = TenantId, Name = name, FullName = "Zhang San", PhoneNumber = "13700000000", IsActive = active, AppUserId = user.Id });
            // The student's number and Dad's lack a country code, Mum's already has one, and Uncle
            // is not primary. So the expected numbers are +8613700000000, +8613600000000 and an
            // unchanged +8613500000000, and nothing goes to Uncle.
            foreach (var (contact, phone, primary) in new[] { ("Dad", "13600000000", true), ("Mum", "+8613500000000", true), ("Uncle", "13400000000", false) })
            {
                Seed(new ContactPerson { TenantId = TenantId, StudentId = student.Id, Name = contact, PhoneNumber = phone, IsPrimary = primary });
            }
            _studentId = student.Id;
            return user.Id;
        }

        /// <summary>
        /// The unit is named "lesson", which the count texts append to numbers, as in "15lesson".
        /// </summary>
        private Guid Unit() => Seed(new MeasureUnit { TenantId = TenantId, Name = "lesson" }).Id;

        private List<string> Sms()
        {
            var sent = Get<RecordingSmsSender>().Sent;
            // Each message becomes one line: the phone, the TemplateID property, then the
            // TemplateParamSet values joined by ", ". Clearing afterwards means each assertion
            // sees only what was sent since the previous call.
            var texts = sent.Select(m => $"{m.PhoneNumber} {m.Properties["TemplateID"]}: {string.Join(", ", (string[])m.Properties["TemplateParamSet"]!)}").ToList();
            sent.Clear();
            return texts;
        }

        /// <summary>The messages to the subscriber and the two primary contacts; the template's {0} is "" for the subscriber.</summary>
        private static string[] ToAll(string template, string contacts, string parameters) => new[] { "+8613700000000", "+8613600000000", "+8613500000000" }
            .Select((phone, i) => $"{phone} {string.Format(template, i == 0 ? "" : contacts)}: {parameters}").ToArray();

        /// <summary>
        /// Creates an order for the subscription, pays it with one payment and confirms it, which
        /// must succeed. It returns the order's paid time in the format the texts print. The set
        /// callback fills in the order fields that differ between steps.
        /// </summary>
        private async Task<string> PayAsync(Subscription sub, Resource resource, RPT type, PPT period, Action<SubscriptionPaymentCreateDto> set)
        {
            var orders = Get<ISubscriptionPaymentsAppService>();
            var input = new SubscriptionPaymentCreateDto { SubscriptionId = sub.Id, AppUserId = sub.AppUserId, ResourceId = resource.Id, ResourcePaymentType = type, PaymentPeriodType = period };
            set(input);
            var order = await orders.CreateAsync(input);
            await Get<IPaymentsAppService>().CreateAsync(new CreatePaymentDto { SubscriptionPaymentIds = { order.Id } });
            Assert.True(await orders.ConfirmPaymentAsync(order.Id));
            return (await orders.GetAsync(order.Id)).PaidTime!.Value.ToString("MM/dd HH:mm");
        }

        [Fact]
        public async Task Confirmed_payments_text_subscriber_and_primary_contacts_by_kind_of_order()
        {
            // Gives the calls below an HTTP context with a working session, as a request would.
            // The session has a 20-minute idle timeout and a 1-minute I/O timeout, and is always
            // established.
            var context = RootServices.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext();
            context.Features.Set<ISessionFeature>(new SessionFeature { Session = Get<ISessionStore>().Create("s", TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, true) });
            Login("admin", TenantId, "EC.SubscriptionPayments", "EC.SubscriptionPayments.Create", "EC.SubscriptionPayments.Edit");
            var userId = Subscriber();
            var piano = Seed(new Resource { TenantId = TenantId, Name = "piano", DisplayName = "Piano", DailyPrice = 20, MonthlyPrice = 300, Price = 500, PriceAllowedResourceQuantity = 10, MeasureUnitId = Unit() });
            var sub = Seed(new Subscription { TenantId = TenantId, Name = "s", AppUserId = userId, ResourceId = piano.Id });

            // A month from June 1 ends on June 30. The 0.1 discount takes the monthly price of 300
            // to 300 × 0.9 = 270.00.
            var paid = await PayAsync(sub, piano, RPT.New, PPT.MonthlyPrice, x => { x.ResourceBeginDate = new DateTime(2030, 6, 1); x.Discount = 0.1m; });
            Assert.Equal(ToAll("CreatedToSubscriber{0}", "ContactPerson", $"Zhang San, {paid}, Piano, 2030-06-01, 2030-06-30, 270.00 yuan"), Sms());
            // Three days at the daily price of 20 cost 60.00 and continue from the end of June,
            // running July 1 to July 3.
            paid = await PayAsync(sub, piano, RPT.Extend, PPT.DailyPrice, x => x.DailyCount = 3);
            Assert.Equal(ToAll("ExtendedToSubscriber{0}", "ContactPerson", $"Zhang San, Piano, {paid}, 2030-07-01, 2030-07-03, 60.00 yuan"), Sms());

            // A negative custom price with an end date before the current end is a rollback. The
            // text runs from July 3 back to July 1 and shows the amount as 40.00. Only the
            // subscriber's line is checked.
            paid = await PayAsync(sub, piano, RPT.Extend, PPT.Customized, x => { x.CustomizedPrice = -40; x.ResourceEndDate = new DateTime(2030, 7, 1); });
            Assert.Equal("+8613700000000 RollbackExtendedToSubscriber: Zhang San, Piano, " + paid + ", 2030-07-03, 2030-07-01, 40.00 yuan", Sms()[0]);
            var card = Seed(new Subscription { TenantId = TenantId, Name = "card", AppUserId = userId, ResourceId = piano.Id, SubscriptionType = SubscriptionType.CountCard, Count = 5, RemainingCount = 2 });
            // The card's count was 5, so buying 10 more reads 15lesson and selects the _ByTimes
            // templates. The remaining count of 2 is not what the text shows.
            paid = await PayAsync(card, piano, RPT.BuyNow, PPT.Customized, x => { x.CustomizedPrice = 450; x.SubscriptionCount = 10; });
            Assert.Equal(ToAll("CreatedToSubscriber{0}_ByTimes", "ContactPerson", $"Zhang San, {paid}, Piano, 15lesson, 450.00 yuan"), Sms());
            // A one-time resource with a default day count of 0 gets the OneTimeOneDay template,
            // whose text has no dates.
            var trip = Seed(new Resource { TenantId = TenantId, Name = "trip", DisplayName = "Trip", Price = 80, IsOneTimeSubscription = true, OneTimeSubscriptionDefaultDayCount = 0 });
            paid = await PayAsync(Seed(new Subscription { TenantId = TenantId, Name = "trip", AppUserId = userId, ResourceId = trip.Id }), trip, RPT.New, PPT.Customized, x => x.CustomizedPrice = 80);
            Assert.Equal(ToAll("OneTimeOneDay.CreatedToSubscriber{0}", "ContactPerson", $"Zhang San, {paid}, Trip, 80.00 yuan"), Sms());

            // The Empty check below covers two payments: this one, for a subscription in its trial
            // period, and the extension paid after sending is switched off in configuration.
            // Neither sends a text.
            await PayAsync(Seed(new Subscription { TenantId = TenantId, Name = "t", AppUserId = userId, ResourceId = piano.Id, IsInTrialPeriod = true }), piano, RPT.New, PPT.DailyPrice, x => x.DailyCount = 1);
            ((IConfigurationRoot)RootServices.GetRequiredService<IConfiguration>())["Settings:EC.SmsSender.Enabled"] = "false";
            await PayAsync(sub, piano, RPT.Extend, PPT.DailyPrice, x => x.DailyCount = 1);
            Assert.Empty(Sms());
        }

        [Fact]
        public async Task Expiry_jobs_text_active_students_and_each_primary_number_once()
        {
            // This second primary contact shares Dad's number, yet that number is still expected
            // to get only one message.
            var userId = Subscriber();
            Seed(new ContactPerson { TenantId = TenantId, StudentId = _studentId, Name = "Dad again", PhoneNumber = "13600000000", IsPrimary = true });
            var meals = Seed(new Resource { TenantId = TenantId, Name = "Meals", DisplayName = "Meals", IsActive = true });
            // Each subscription is active and lasts 30 days up to the given UTC end.
            Subscription Sub(Guid user, DateTime endUtc) => Seed(new Subscription { TenantId = TenantId, AppUserId = user, ResourceId = meals.Id, SubscriptionBeginDateUtc = endUtc.AddDays(-30), SubscriptionEndDateUtc = endUtc, IsActive = true });
            // This one ends three local days from now, matching the notify day count of 3.
            Sub(userId, DateTime.Now.AddDays(3).ToUniversalTime());
            // This one ended five days ago, so only the expired job is expected to text about it.
            var ended = Sub(userId, DateTime.UtcNow.AddDays(-5));
            // A second, inactive student with an ended subscription. Only three lines are expected
            // from the expired job, so this student gets no text.
            Sub(Subscriber("ls", active: false), DateTime.UtcNow.AddDays(-5));

            // The test resolves the jobs and runs them directly for the tenant, since the
            // scheduler stays stopped.
            await Get<IAsyncBackgroundJob<SubscriptionWillExpireCheckJobArgs>>().ExecuteAsync(new() { TenantId = TenantId });
            Assert.Equal(ToAll("SubscriptionWillExpireNotifyToSubscriber{0}", "Parents", "Zhang San, Meals, 3 day(s)"), Sms());
            await Get<IAsyncBackgroundJob<SubscriptionExpiredCheckJobArgs>>().ExecuteAsync(new() { TenantId = TenantId });
            // The expired text prints the end date as a local day.
            Assert.Equal(ToAll("SubscriptionExpiredNotifyToSubscriber{0}", "Parents", $"Zhang San, Meals, {ended.SubscriptionEndDateUtc!.Value.ToLocalTime():yyyy-MM-dd}"), Sms());
        }

        [Fact]
        public async Task Consuming_and_undoing_items_text_consumer_and_primary_contacts_when_asked()
        {
            Login("admin", TenantId, "EC.SubscriptionItems", "EC.SubscriptionItems.Edit");
            var userId = Subscriber();
            var piano = Seed(new Resource { TenantId = TenantId, Name = "piano", DisplayName = "Piano", MeasureUnitId = Unit() });
            var gym = Seed(new Resource { TenantId = TenantId, Name = "gym", DisplayName = "Gym" });
            // Each item belongs to a new subscription with Count and RemainingCount of 4, and is
            // pending with amount and price 100. When a day is given, the item spans that day, up
            // to one second before the next.
            SubscriptionItem Item(Resource r, SubscriptionType type, DateTime? day = null) => Seed(new SubscriptionItem
            {
                TenantId = TenantId, ConsumerId = userId, ResourceId = r.Id, Name = r.Name, State = St.Pending, Amount = 100, Price = 100, StartTime = day, EndTime = day?.AddDays(1).AddSeconds(-1),
                SubscriptionId = Seed(new Subscription { TenantId = TenantId, Name = r.Name, AppUserId = userId, ResourceId = r.Id, SubscriptionType = type, Count = 4, RemainingCount = 4 }).Id
            });
            var service = Get<ISubscriptionItemsAppService>();
            // A fixed UTC moment. The texts print it in local time, so the expected strings
            // convert it too.
            var at = new DateTime(2030, 5, 1, 9, 0, 0, DateTimeKind.Utc);
            var when = at.ToLocalTime().ToString("MM-dd HH:mm:ss");

            var lesson = Item(piano, SubscriptionType.Number);
            // Consuming one session of a count subscription uses the _ByTimes template and reports
            // 1lesson used and 4 − 1 = 3lesson left.
            await service.ConsumeAsync(lesson.Id, new() { State = St.Consumed, ConsumingMode = Mode.Session, ConsumedDateTime = at, StartTime = at, EndTime = at.AddHours(1), IsSendSms = true });
            Assert.Equal(ToAll("SubscriptionItem.ConsumedNotifyToSubscriber{0}_ByTimes", "Parents", $"Zhang San, Piano, {when}, 1lesson, 3lesson"), Sms());
            // Undoing gives the lesson back, so the remaining count reads 4lesson. Only the
            // subscriber's line and the total of three messages are checked.
            await service.UndoConsumeAsync(lesson.Id, new() { SubscriptionItemId = lesson.Id, Remark = "absent", IsSendSms = true });
            var undone = Sms();
            Assert.Equal(($"+8613700000000 SubscriptionItem.UndoConsumeNotifyToSubscriber_ByTimes: Zhang San, Piano, lesson, {when}, absent, 1lesson, lesson, 4lesson", 3), (undone[0], undone.Count));

            var day = Item(gym, SubscriptionType.FixedDuration, at.Date);
            // A whole-day consumption of a fixed-duration subscription uses the plain template. It
            // shows 1 day(s), the item's day range in local time, and the price 100.00.
            await service.ConsumeAsync(day.Id, new() { State = St.Consumed, ConsumingMode = Mode.AllDay, ConsumedDateTime = at, IsSendSms = true });
            Assert.Equal(ToAll("SubscriptionItem.ConsumedNotifyToSubscriber{0}", "Parents", $"Zhang San, Gym, {when}, 1 day(s), {at.Date.ToLocalTime():MM-dd HH:mm}, {at.Date.AddDays(1).AddSeconds(-1).ToLocalTime():MM-dd HH:mm}, 100.00"), Sms());
            await service.UndoConsumeAsync(day.Id, new() { SubscriptionItemId = day.Id, Remark = "closed", IsSendSms = true });
            Assert.Equal(ToAll("SubscriptionItem.UndoConsumeNotifyToSubscriber{0}", "Parents", $"Zhang San, Gym, {when}, closed, 100.00"), Sms());
            // Without IsSendSms, consuming sends nothing.
            await service.ConsumeAsync(Item(gym, SubscriptionType.FixedDuration, at.Date).Id, new() { State = St.Consumed, ConsumingMode = Mode.AllDay });
            Assert.Empty(Sms());
        }
    }
}
