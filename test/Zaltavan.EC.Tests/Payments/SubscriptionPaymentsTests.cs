/*
 * Tests the subscription payment order flow against the application services: placing orders,
 * paying them, confirming them, listing, pricing, cancelling and exporting. Each test calls Setup
 * first, which fixes the culture, attaches a session and seeds a user, two resources, a
 * subscription and contacts into the shared fields. Order builds a create request aimed at those
 * fields, and PayAndConfirmAsync runs the create, pay and confirm calls in the order the services
 * require. Confirmation changes the subscription, writes subscription items and publishes events
 * that the EventRecorder collects. NewScope is called before reloading when a check must see what
 * was actually stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EasyAbp.PaymentService.Payments;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Xunit;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Subscriptions;
using Zaltavan.FM.Charges;
using Zaltavan.School.Contacts;
using Zaltavan.School.Students;
using PPT = Zaltavan.EC.Payments.PaymentPeriodType;
using RPT = Zaltavan.EC.Payments.ResourcePaymentType;
using Status = Zaltavan.EC.Payments.SubscriptionPaymentStatus;

namespace Zaltavan.EC.Tests.Payments
{
    /// <summary>
    /// Every test builds its own data through Setup, so no test depends on another's leftovers.
    /// </summary>
    public class SubscriptionPaymentsTests : ECTestBase
    {
        /// <summary>
        /// These are filled only by Setup, so any test that reads them must call Setup first.
        /// </summary>
        private IdentityUser _user = null!, _admin = null!;
        private Resource _basic = null!, _premium = null!;
        private Subscription _sub = null!;
        /// <summary>
        /// Both services are resolved through Get on every access and are never cached in a field.
        /// </summary>
        private ISubscriptionPaymentsAppService Orders => Get<ISubscriptionPaymentsAppService>();
        private IPaymentsAppService Payments => Get<IPaymentsAppService>();
        /// <summary>
        /// The recorder is taken from the root container, so events raised before and after
        /// NewScope end up in one list.
        /// </summary>
        private List<object> Events => RootServices.GetRequiredService<EventRecorder>().Events;
        /// <summary>
        /// The date is read as local time and then converted to UTC, so expected values shift with
        /// the machine's time zone in the same way the services' own conversions do.
        /// </summary>
        private static DateTime Utc(int y, int m, int d) => new DateTime(y, m, d).ToUniversalTime();

        /// <summary>Signs in, gives the calls a session as the session middleware does, seeds a subscriber of "Basic".</summary>
        private void Setup(DateTime? endUtc = null)
        {
            // Fixing en-US keeps the description wording and currency strings asserted below
            // independent of the machine's culture.
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            CultureInfo.CurrentCulture.ClearCachedData();
            // Services that read the session need an HttpContext that carries one. The store
            // creates it with a 20-minute idle timeout and a 1-minute I/O timeout, and the
            // establisher always returns true.
            var context = new DefaultHttpContext();
            context.Features.Set<ISessionFeature>(new SessionFeature
            {
                Session = RootServices.GetRequiredService<ISessionStore>().Create("s", TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, true)
            });
            RootServices.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
            // The admin gets the view, create, edit and delete grants for subscription payments
            // and stays signed in for the later calls.
            _admin = Login("admin", TenantId, "EC.SubscriptionPayments", "EC.SubscriptionPayments.Create", "EC.SubscriptionPayments.Edit", "EC.SubscriptionPayments.Delete");
            _user = AddUser("zs", TenantId, "San", "Zhang");
            // Basic costs 20 per day, 300 per month and 3000 per year. Premium, on the next line,
            // costs exactly twice each of these, so the per-unit upgrade difference equals Basic's
            // prices.
            _basic = Seed(new Resource { TenantId = TenantId, Name = "basic", DisplayName = "Basic", DailyPrice = 20, MonthlyPrice = 300, AnnualPrice = 3000, Price = 500, PriceAllowedResourceQuantity = 10 });
            // Only Premium has a ResourceTypeId, so an upgrade test can check that the type is
            // copied to the subscription.
            _premium = Seed(new Resource { TenantId = TenantId, Name = "premium", DisplayName = "Premium", DailyPrice = 40, MonthlyPrice = 600, AnnualPrice = 6000, ResourceTypeId = Guid.NewGuid() });
            // endUtc sets where the current subscription ends, which becomes the start point for
            // Extend and Upgrade orders.
            _sub = Seed(new Subscription { TenantId = TenantId, Name = "zs-basic", DisplayName = "ZhangSan-Basic", AppUserId = _user.Id, ResourceId = _basic.Id, SubscriptionEndDateUtc = endUtc });
            var student = Seed(new Student { TenantId = TenantId, Name = "zs", FullName = "Zhang San", AppUserId = _user.Id });
            // Only this contact is primary, and the created event is expected to carry this phone
            // number alone.
            Seed(new ContactPerson { TenantId = TenantId, StudentId = student.Id, Name = "Dad", PhoneNumber = "136", IsPrimary = true });
            Seed(new ContactPerson { TenantId = TenantId, StudentId = student.Id, Name = "Aunt", PhoneNumber = "135" });
        }

        /// <summary>
        /// Defaults to the seeded subscription, user and Basic resource; the optional action
        /// overrides any field before the DTO is returned.
        /// </summary>
        private SubscriptionPaymentCreateDto Order(RPT type, PPT period, Action<SubscriptionPaymentCreateDto>? set = null)
        {
            var input = new SubscriptionPaymentCreateDto { SubscriptionId = _sub.Id, AppUserId = _user.Id, ResourceId = _basic.Id, ResourcePaymentType = type, PaymentPeriodType = period };
            set?.Invoke(input);
            return input;
        }

        /// <summary>
        /// Pays without a PaymentMethodId, asserts that confirmation succeeds, then returns the
        /// order as reloaded after confirmation.
        /// </summary>
        private async Task<SubscriptionPaymentDto> PayAndConfirmAsync(SubscriptionPaymentCreateDto input)
        {
            var order = await Orders.CreateAsync(input);
            await Payments.CreateAsync(new CreatePaymentDto { SubscriptionPaymentIds = { order.Id } });
            Assert.True(await Orders.ConfirmPaymentAsync(order.Id));
            return await Orders.GetAsync(order.Id);
        }

        /// <summary>
        /// Items are sorted by Name so that tests can index them in a stable order.
        /// </summary>
        private async Task<List<SubscriptionItem>> ItemsAsync(Guid subscriptionId) =>
            (await Get<IRepository<SubscriptionItem, Guid>>().GetListAsync(x => x.SubscriptionId == subscriptionId)).OrderBy(x => x.Name).ToList();

        [Fact]
        public async Task An_order_is_placed_paid_and_confirmed()
        {
            Setup();
            // A monthly order starting 2030-06-01 with a 0.1 discount is priced at 300, so the
            // actual amount is 300 × 0.9 = 270. June has 30 days, so DayCount is 30.
            var order = await Orders.CreateAsync(Order(RPT.New, PPT.MonthlyPrice, x => { x.ResourceBeginDate = new DateTime(2030, 6, 1); x.Discount = 0.1m; x.Description = "first"; }));
            Assert.Equal((300m, 270m, 30, true, Status.NotPaid), (order.Amount, order.ActualAmount, order.DayCount, order.Refundable, order.PaymentState));
            // The end is one second before the next period starts, so the range is inclusive of
            // the whole last day.
            Assert.Equal((Utc(2030, 6, 1), Utc(2030, 7, 1).AddSeconds(-1)), (order.ResourceBeginDateUtc, order.ResourceEndDateUtc));
            Assert.Equal("ZhangSan subscribes to Basic[first](one month)", order.Description);
            // The number is today's local date followed by a four-digit daily sequence, and this
            // is the first order of the day.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd") + "0001", order.Number);

            // Confirming an order that has no payment yet returns false instead of throwing.
            Assert.False(await Orders.ConfirmPaymentAsync(order.Id));
            var cash = Guid.NewGuid();
            await Payments.CreateAsync(new CreatePaymentDto { SubscriptionPaymentIds = { order.Id }, PaymentMethodId = cash });
            // While the first payment is in progress, a second payment for the same order is
            // refused.
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Payments.CreateAsync(new CreatePaymentDto { SubscriptionPaymentIds = { order.Id } }));
            Assert.True(await Orders.ConfirmPaymentAsync(order.Id));

            // A fresh scope makes the reload read the stored state.
            NewScope();
            order = await Orders.GetAsync(order.Id);
            Assert.Equal((Status.Completed, 270m, true), (order.PaymentState, order.ActualAmount, order.PaidTime.HasValue));
            var payment = await Get<IPaymentRepository>().GetAsync(order.PaymentId!.Value);
            Assert.Equal(("FaceToFacePay", true), (payment.PaymentMethod, payment.CompletionTime.HasValue));
            // The payment item is keyed by the order id, and the chosen payment method is kept as
            // an extra property on that item.
            Assert.Equal((order.Id.ToString(), cash), (payment.PaymentItems[0].ItemKey, payment.PaymentItems[0].GetProperty<Guid>("PaymentMethodId")));
            var subscription = await Get<IRepository<Subscription, Guid>>().GetAsync(_sub.Id);
            // A New order gives the subscription exactly the order's begin and end dates.
            Assert.Equal((order.ResourceBeginDateUtc, order.ResourceEndDateUtc), (subscription.SubscriptionBeginDateUtc, subscription.SubscriptionEndDateUtc));
            var items = await ItemsAsync(_sub.Id);
            // Confirmation writes 30 items, one for each day counted, and their amounts add up to
            // the 270 actual amount.
            Assert.Equal((30, 270m), (items.Count, items.Sum(x => x.Amount!.Value)));
            // A New order raises one SubscriptionCreatedEto. It carries only the primary contact's
            // phone number and the discounted cost.
            var created = Assert.IsType<SubscriptionCreatedEto>(Assert.Single(Events));
            Assert.Equal(("Zhang San", "136", 270m, "Basic", true), (created.SubscriberFullName, Assert.Single(created.ContactPeoplePhoneNumbers), created.CostAmount, created.ResourceName, created.IsSendSms));
            // After confirmation, the session entry "SubscriptionPaymentInfo" is cleared.
            Assert.Null(Get<IHttpContextAccessor>().HttpContext!.Session.Get<ProcessPaymentRequest>("SubscriptionPaymentInfo"));

            // Once the order is completed, it can be neither paid nor confirmed again.
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Payments.CreateAsync(new CreatePaymentDto { SubscriptionPaymentIds = { order.Id } }));
            Assert.False(await Orders.ConfirmPaymentAsync(order.Id));
        }

        [Fact]
        public async Task Orders_are_listed_with_payment_method_charge_item_users_and_lookups()
        {
            Setup();
            // The payment method is seeded so that the list can turn the id stored on the payment
            // item into the name "Cash".
            var cash = Seed(new FM.Payments.PaymentMethod { TenantId = TenantId, Name = "cash", DisplayName = "Cash" });
            // This order is seeded directly as completed, which bypasses the create and confirm
            // calls.
            var paid = new SubscriptionPayment(Guid.NewGuid()) { TenantId = TenantId, SubscriptionId = _sub.Id, AppUserId = _user.Id, ResourceId = _basic.Id, Number = "N1", PaymentState = Status.Completed, ActualAmount = 270 };
            // The item type "SubscriptionPaymentOrder" together with the order id as key is how a
            // payment is tied back to its order.
            var item = new PaymentItem(Guid.NewGuid(), "SubscriptionPaymentOrder", paid.Id.ToString(), 270);
            item.SetProperty("PaymentMethodId", cash.Id);
            var payment = Seed(new Payment(Guid.NewGuid(), TenantId, _user.Id, "FaceToFacePay", null, new List<PaymentItem> { item }));
            paid.PaymentId = payment.Id;
            // The creator and modifier are set so that the list can fill in the Creator and
            // Modifier users.
            paid.CreatorId = paid.LastModifierId = _admin.Id;
            Seed(paid);
            Seed(new SubscriptionPayment { TenantId = TenantId, SubscriptionId = _sub.Id, AppUserId = _user.Id, Number = "N2" });
            // The charge item's TransactionNumber matches the paid order's Number "N1". That match
            // drives ChargeItemNumber, ChargeItemId and IsAccountChecked.
            var charge = Seed(new ChargeItem { TenantId = TenantId, SerialNumber = "C1", Description = "Tuition", TransactionNumber = "N1" });
            // A subscription item that points at the paid order makes HasCreatedSubscriptionItem
            // true for that order only.
            Seed(new SubscriptionItem { TenantId = TenantId, SubscriptionId = _sub.Id, SubscriptionPaymentId = paid.Id, Name = "1" });

            // Sorting by Number puts N1 first and N2 second.
            var list = await Orders.GetListAsync(new GetSubscriptionPaymentsInput { Sorting = "SubscriptionPayment.Number", AppUserId = _user.Id });
            Assert.Equal(2, list.TotalCount);
            var (first, second) = (list.Items[0], list.Items[1]);
            Assert.Equal(("zs", "Cash", cash.Id, true, "C1", charge.Id, "admin", "admin", true),
                (first.AppUser!.UserName, first.PaymentMethodName, first.PaymentMethodId, first.IsAccountChecked, first.ChargeItemNumber, first.ChargeItemId, first.SubscriptionPayment.Creator!.UserName, first.SubscriptionPayment.Modifier!.UserName, first.HasCreatedSubscriptionItem));
            // N2 has no payment, charge item or items, so each of these fields stays at its
            // default.
            Assert.Equal((false, (string?)null, false, "Basic"), (second.IsAccountChecked, second.PaymentMethodName, second.HasCreatedSubscriptionItem, first.Resource!.DisplayName));

            var detail = await Orders.GetWithNavigationPropertiesAsync(paid.Id);
            Assert.Equal(("Cash", "ZhangSan-Basic"), (detail.PaymentMethodName, detail.Subscription!.DisplayName));
            // The formatted cumulative amount must equal the en-US currency form of the numeric
            // value.
            Assert.Equal(detail.SubscriptionCumulativePaymentAmount.ToString("C", CultureInfo.GetCultureInfo("en-US")), detail.SubscriptionCumulativePaymentAmountString);
            CultureInfo.CurrentCulture = new CultureInfo("en");
            // After CurrentCulture is switched to neutral "en", the formatted string is expected
            // to stay the same as under en-US.
            Assert.Equal(detail.SubscriptionCumulativePaymentAmountString, (await Orders.GetWithNavigationPropertiesAsync(paid.Id)).SubscriptionCumulativePaymentAmountString);
            // Each lookup matches its filter as a substring: "Zhang" on the subscription display
            // name, "Prem" on the resource and "zs" on the user.
            Assert.Equal("ZhangSan-Basic", Assert.Single((await Orders.GetSubscriptionLookupAsync(new LookupRequestDto { Filter = "Zhang" })).Items).DisplayName);
            Assert.Equal(_premium.Id, Assert.Single((await Orders.GetResourceLookupAsync(new LookupRequestDto { Filter = "Prem" })).Items).Id);
            Assert.Equal(_user.Id, Assert.Single((await Orders.GetAppUserLookupAsync(new LookupRequestDto { Filter = "zs" })).Items).Id);
        }

        [Fact]
        public async Task Orders_get_periods_and_prices_by_payment_type_and_are_checked()
        {
            // The subscription ends 2030-03-31 at 23:59:59 local time, which is the point each
            // Extend order continues from.
            var end = Utc(2030, 4, 1).AddSeconds(-1);
            Setup(end);
            // A 3-day extension costs 3 × 20 = 60, starts one second after the old end on
            // 2030-04-01, and ends at 2030-04-03 23:59:59.
            var extend = await Orders.CreateAsync(Order(RPT.Extend, PPT.DailyPrice, x => x.DailyCount = 3));
            Assert.Equal((60m, 3, Utc(2030, 4, 1), Utc(2030, 4, 4).AddSeconds(-1)), (extend.Amount, extend.DayCount, extend.ResourceBeginDateUtc, extend.ResourceEndDateUtc));
            Assert.Equal("ZhangSan extends Basic(3 day(s))", extend.Description);
            // A customized extension charges the given price instead of a rate. It runs from April
            // 1 through April 30, which is 30 days.
            var custom = await Orders.CreateAsync(Order(RPT.Extend, PPT.Customized, x => { x.CustomizedPrice = 500; x.ResourceEndDate = new DateTime(2030, 4, 30); }));
            Assert.Equal((500m, 30, Utc(2030, 4, 1), Utc(2030, 5, 1).AddSeconds(-1)), (custom.Amount, custom.DayCount, custom.ResourceBeginDateUtc, custom.ResourceEndDateUtc));
            // An end date earlier than the current end rolls back. It covers March 26 to 31, so
            // DayCount is −6, the amount is −120 and the order is not refundable. The begin date
            // is reported as March 31 and the end as March 26 minus one second.
            var rollback = await Orders.CreateAsync(Order(RPT.Extend, PPT.Customized, x => { x.CustomizedPrice = -120; x.ResourceEndDate = new DateTime(2030, 3, 25); }));
            Assert.Equal((-120m, -6, false, Utc(2030, 3, 31), Utc(2030, 3, 26).AddSeconds(-1)), (rollback.ActualAmount, rollback.DayCount, rollback.Refundable, rollback.ResourceBeginDateUtc, rollback.ResourceEndDateUtc));

            // Remaining days are measured from now, so the expected upgrade price changes with the
            // run date.
            var days = (end - DateTime.UtcNow).Days;
            var upgrade = await Orders.CreateAsync(Order(RPT.Upgrade, PPT.MonthlyPrice, x => x.ResourceId = _premium.Id));
            // The remaining days are priced as whole years, then whole 30-day months, then single
            // days at the price difference, which equals Basic's prices. For example, 400 days
            // gives 3000 + 300 + 5 × 20 = 3400.
            Assert.Equal(days / 365 * 3000 + days % 365 / 30 * 300 + days % 365 % 30 * 20, upgrade.Amount);
            // Four orders have been placed today, so this one is 0004.
            Assert.EndsWith("0004", upgrade.Number);
            await Orders.DeleteAsync(upgrade.Id);
            // Deleting 0004 does not free its number, so the next order gets 0005.
            Assert.EndsWith("0005", (await Orders.CreateAsync(Order(RPT.Extend, PPT.DailyPrice, x => x.DailyCount = 1))).Number);

            // An order with an empty SubscriptionId is refused.
            await Assert.ThrowsAsync<UserFriendlyException>(() => Orders.CreateAsync(Order(RPT.New, PPT.DailyPrice, x => x.SubscriptionId = Guid.Empty)));
            // A New order that also carries a negative date range is refused.
            await Assert.ThrowsAsync<UserFriendlyException>(() => Orders.CreateAsync(Order(RPT.New, PPT.DailyPrice, x =>
            {
                (x.ResourceBeginDate, x.DailyCount) = (new DateTime(2030, 6, 1), 2);
                (x.NegativeResourceBeginDate, x.NegativeResourceEndDate) = (new DateTime(2030, 5, 1), new DateTime(2030, 5, 5));
            })));
            ((IConfigurationRoot)RootServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>())["Settings:EC.Subscription.MinimumPaymentPlacementInterval"] = "60";
            // With MinimumPaymentPlacementInterval set to "60", another order placed right after
            // the earlier ones is refused with a "moment ago" message.
            var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => Orders.CreateAsync(Order(RPT.New, PPT.MonthlyPrice)));
            Assert.Contains("a moment ago", ex.Message);

            // The update changes only the remark; the priced amount of 500 stays.
            var updated = await Orders.UpdateAsync(custom.Id, new SubscriptionPaymentUpdateDto { SubscriptionId = _sub.Id, AppUserId = _user.Id, StaffRemark = "call back" });
            Assert.Equal(("call back", 500m), (updated.StaffRemark, updated.Amount));
            // An update without AppUserId is refused.
            await Assert.ThrowsAsync<UserFriendlyException>(() => Orders.UpdateAsync(custom.Id, new SubscriptionPaymentUpdateDto { SubscriptionId = _sub.Id }));
            await Orders.DeleteAsync(custom.Id);
            await Assert.ThrowsAsync<EntityNotFoundException>(() => Orders.GetAsync(custom.Id));
        }

        [Fact]
        public async Task Confirming_applies_each_payment_type_to_the_subscription()
        {
            // The subscription ends 2030-03-31 at 23:59:59, the same base as the pricing test.
            Setup(Utc(2030, 4, 1).AddSeconds(-1));
            var subscriptions = Get<IRepository<Subscription, Guid>>();
            // Confirming the extension moves the end to April 3, and it raises one
            // SubscriptionExtendedEto carrying the 60 cost.
            await PayAndConfirmAsync(Order(RPT.Extend, PPT.DailyPrice, x => x.DailyCount = 3));
            Assert.Equal(Utc(2030, 4, 4).AddSeconds(-1), (await subscriptions.GetAsync(_sub.Id)).SubscriptionEndDateUtc);
            Assert.Equal(60m, Assert.IsType<SubscriptionExtendedEto>(Assert.Single(Events)).CostAmount);

            // The customized upgrade runs through April 10, so the subscription's end moves to
            // April 10 at 23:59:59.
            await PayAndConfirmAsync(Order(RPT.Upgrade, PPT.Customized, x => { x.ResourceId = _premium.Id; x.CustomizedPrice = 100; x.ResourceEndDate = new DateTime(2030, 4, 10); }));
            NewScope();
            var upgraded = await Get<IRepository<Subscription, Guid>>().GetAsync(_sub.Id);
            // An upgrade moves the subscription to Premium and copies Premium's ResourceTypeId.
            Assert.Equal((_premium.Id, _premium.ResourceTypeId, Utc(2030, 4, 11).AddSeconds(-1)), (upgraded.ResourceId, upgraded.ResourceTypeId, upgraded.SubscriptionEndDateUtc));
            // The move is recorded as one SubscriptionChange with the reason
            // AssignToAnotherResource.
            Assert.Single(await Get<IRepository<SubscriptionChange, Guid>>().GetListAsync(x => x.ChangeReason == SubscriptionChangeReason.AssignToAnotherResource));
            // An upgrade raises no event of its own, so only the extension's event is still in the
            // list.
            Assert.Single(Events);
            // Ten items in total, which matches the 3 extension days plus the 7 upgrade days from
            // April 4 to April 10.
            Assert.Equal(10, (await ItemsAsync(_sub.Id)).Count);

            // The count card starts with Count 5 and RemainingCount 2, is Expired and is in its
            // trial period.
            _sub = Seed(new Subscription { TenantId = TenantId, Name = "card", AppUserId = _user.Id, ResourceId = _basic.Id, SubscriptionType = SubscriptionType.CountCard, Count = 5, RemainingCount = 2, State = SubscriptionStatus.Expired, IsInTrialPeriod = true });
            // Buying 10 counts for 450 is applied to the card that was just seeded, because Order
            // reads the replaced _sub.
            await PayAndConfirmAsync(Order(RPT.BuyNow, PPT.Customized, x => { x.CustomizedPrice = 450; x.SubscriptionCount = 10; }));
            var card = await Get<IRepository<Subscription, Guid>>().GetAsync(_sub.Id);
            // The counts are added: 5 + 10 = 15 and 2 + 10 = 12. The card becomes Subscribed and
            // leaves its trial period.
            Assert.Equal((15, 12, SubscriptionStatus.Subscribed, false), (card.Count, card.RemainingCount, card.State, card.IsInTrialPeriod));
            var items = await ItemsAsync(_sub.Id);
            // The price is split evenly across the 10 items (450 / 10 = 45), and the items are
            // named after the subscription and the bought count.
            Assert.Equal((10, 45m, "card-10"), (items.Count, items[0].Price, items[0].Name));
            // The BuyNow confirmation raises the second event, a SubscriptionCreatedEto that
            // carries the new total count of 15.
            Assert.Equal(15, ((SubscriptionCreatedEto)Events[1]).Count);
            var daily = await Orders.CreateAsync(Order(RPT.New, PPT.DailyPrice, x => { x.DailyCount = 2; x.SubscriptionCount = 2; }));
            // 2 days at 20 gives 40. On a count card the order gets no begin or end date.
            Assert.Equal((40m, (DateTime?)null, (DateTime?)null), (daily.Amount, daily.ResourceBeginDateUtc, daily.ResourceEndDateUtc));

            var manager = Get<ISubscriptionManager>();
            // For 400 days from Basic to Premium: 1 year (3000) + 1 month (300) + 5 days (5 × 20)
            // = 3400.
            Assert.Equal(3400m, await manager.GetUpgradePriceAsync(_basic, _premium, 400));
            // This case checks a source with only a monthly price and a target with only a daily
            // price.
            Assert.Equal(1350m, await manager.GetUpgradePriceAsync(new Resource { MonthlyPrice = 300 }, new Resource { DailyPrice = 40 }, 45));
        }

        [Fact]
        public async Task Active_gateways_are_listed_by_recurring_support()
        {
            Setup();
            var configuration = (IConfigurationRoot)RootServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
            // Gateways are switched on and off through configuration that is changed at run time.
            configuration["PaymentGateways:FaceToFacePay:IsActive"] = "true";
            configuration["PaymentGateways:WeChatPay:IsActive"] = configuration["PaymentGateways:WeChatPay:SupportsRecurringPayments"] = "true";
            configuration["PaymentGateways:Prepayment:IsActive"] = "false";
            // Joins the returned gateway types so that each filter value can be compared as one
            // string.
            async Task<string> Gateways(bool? recurring) => string.Join(",", (await Orders.GetActiveGatewaysAsync(new GetActiveGatewaysInput { RecurringPaymentsEnabled = recurring })).Select(x => x.GatewayType));
            // null lists every active gateway. true keeps only the gateways that support recurring
            // payments, and false keeps only the others. Prepayment is inactive, so it never
            // appears.
            Assert.Equal(("FaceToFacePay,WeChatPay", "WeChatPay", "FaceToFacePay"), (await Gateways(null), await Gateways(true), await Gateways(false)));
        }

        [Fact]
        public async Task Orders_are_cancelled_or_failed_and_only_open_orders_of_one_user_are_paid()
        {
            Setup();
            var cancelled = await Orders.CreateAsync(Order(RPT.New, PPT.MonthlyPrice));
            await Orders.CancelPaymentAsync(cancelled.Id);
            var failed = await Orders.CreateAsync(Order(RPT.New, PPT.MonthlyPrice));
            await Orders.PaymentFailedAsync(failed.Id);
            var other = await Orders.CreateAsync(Order(RPT.New, PPT.MonthlyPrice, x => x.AppUserId = AddUser("ls", TenantId).Id));
            NewScope();
            var reloaded = await Orders.GetAsync(cancelled.Id);
            // Cancelling stamps CanceledTime as well as setting the status.
            Assert.Equal((Status.Cancelled, true, Status.Failed), (reloaded.PaymentState, reloaded.CanceledTime.HasValue, (await Orders.GetAsync(failed.Id)).PaymentState));

            // An empty list, a cancelled order, and orders of two different users mixed in one
            // payment are each refused.
            foreach (var ids in new[] { new List<Guid>(), new() { cancelled.Id }, new() { failed.Id, other.Id } })
            {
                await Assert.ThrowsAsync<AbpAuthorizationException>(() => Payments.CreateAsync(new CreatePaymentDto { SubscriptionPaymentIds = ids }));
            }
            // A failed order can still be paid, and the new payment is found as in progress
            // through the item type and the order id.
            await Payments.CreateAsync(new CreatePaymentDto { SubscriptionPaymentIds = { failed.Id } });
            Assert.NotNull(await Get<IPaymentRepository>().FindPaymentInProgressByPaymentItem("SubscriptionPaymentOrder", failed.Id.ToString()));
        }

        [Fact]
        public async Task Orders_are_exported_with_a_download_token()
        {
            Setup();
            await Orders.CreateAsync(Order(RPT.New, PPT.MonthlyPrice));
            // One monthly order and one yearly order give the export filter something to exclude.
            await Orders.CreateAsync(Order(RPT.New, PPT.YearlyPrice));
            var token = (await Orders.GetDownloadTokenAsync()).Token;
            // The export is authorized by the download token and filtered to yearly orders only.
            var file = await Orders.GetListAsExcelFileAsync(new SubscriptionPaymentExcelDownloadDto { DownloadToken = token, PaymentPeriodType = PPT.YearlyPrice });
            // MiniExcel reads the first row as headers and yields each data row as a dictionary
            // keyed by column name.
            var row = Assert.Single(file.GetStream().Query(useHeaderRow: true).Cast<IDictionary<string, object>>());
            // The amount is converted to double because the cell's numeric type comes from the
            // spreadsheet reader, not from the DTO.
            Assert.Equal(("ZhangSan-Basic", "zs", 3000d), (row["Subscription"], row["AppUser"], Convert.ToDouble(row["Amount"])));
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Orders.GetListAsExcelFileAsync(new SubscriptionPaymentExcelDownloadDto { DownloadToken = "bad" }));
            // A token issued under this tenant is refused while the current tenant is changed to
            // the other one.
            using (Get<ICurrentTenant>().Change(OtherTenantId))
            {
                await Assert.ThrowsAsync<AbpAuthorizationException>(() => Orders.GetListAsExcelFileAsync(new SubscriptionPaymentExcelDownloadDto { DownloadToken = token }));
            }
            // A user who has no grants cannot get a download token.
            Login("nobody", TenantId);
            await Assert.ThrowsAsync<AbpAuthorizationException>(() => Orders.GetDownloadTokenAsync());
        }
    }
}
