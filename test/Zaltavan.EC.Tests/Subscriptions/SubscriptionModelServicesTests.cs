/*
 * Integration tests for three subscription-related app services (subscription changes,
 * subscription item changes and subscription item observers), plus one test that reads an app user
 * as a DTO. Each test logs in inside the tenant and seeds its own rows through the base class's
 * Seed and AddUser helpers. It then resolves the service with Get and walks it through create,
 * list with navigation properties, lookup, update, Excel export by download token, and delete. The
 * Grants list is passed to Login so the logged-in user holds the permissions these services check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Xunit;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Subscriptions;
using Zaltavan.School.Staffs;

namespace Zaltavan.EC.Tests.Subscriptions
{
    public class SubscriptionModelServicesTests : ECTestBase
    {
        /// <summary>
        /// Read, create, edit and delete permission names for all three services, granted together
        /// so one login covers every call in a test.
        /// </summary>
        private static readonly string[] Grants =
        {
            "EC.SubscriptionChanges", "EC.SubscriptionChanges.Create", "EC.SubscriptionChanges.Edit", "EC.SubscriptionChanges.Delete",
            "EC.SubscriptionItemChanges", "EC.SubscriptionItemChanges.Create", "EC.SubscriptionItemChanges.Edit", "EC.SubscriptionItemChanges.Delete",
            "EC.SubscriptionItemObservers", "EC.SubscriptionItemObservers.Create", "EC.SubscriptionItemObservers.Edit", "EC.SubscriptionItemObservers.Delete"
        };

        /// <summary>
        /// Name doubles as DisplayName, and a fresh random ResourceId is used when none is given,
        /// so a subscription can be seeded without any Resource row.
        /// </summary>
        private Subscription SeedSubscription(string name, Guid userId, Guid? resourceId = null) =>
            Seed(new Subscription { TenantId = TenantId, Name = name, DisplayName = name, AppUserId = userId, ResourceId = resourceId ?? Guid.NewGuid() });

        /// <summary>
        /// The consumer is copied from the subscription's user, so item and subscription point at
        /// the same person.
        /// </summary>
        private SubscriptionItem SeedItem(Subscription subscription, string name) =>
            Seed(new SubscriptionItem { TenantId = TenantId, Name = name, SubscriptionId = subscription.Id, ConsumerId = subscription.AppUserId });

        [Fact]
        public async Task App_user_is_read_as_a_dto()
        {
            Login("admin", TenantId);
            var student = AddUser("zs", TenantId, "San", "Zhang");

            var dto = await Get<IAppUserAppService>().GetAsync(student.Id);

            // Name and Surname come back as given to AddUser, e.g. "San" and "Zhang" for user
            // "zs".
            Assert.Equal(("zs", "San", "Zhang"), (dto.UserName, dto.Name, dto.Surname));
        }

        [Fact]
        public async Task Subscription_changes_are_listed_with_their_creator_and_edited()
        {
            var admin = Login("admin", TenantId, Grants);
            var subscription = SeedSubscription("ZhangSan(zs)-Room101", admin.Id);
            var service = Get<ISubscriptionChangesAppService>();

            // An empty create DTO must fail validation with a user-facing message naming the
            // missing Subscription field, instead of saving a row.
            var missing = await Assert.ThrowsAsync<UserFriendlyException>(() => service.CreateAsync(new SubscriptionChangeCreateDto()));
            Assert.Equal("The Subscription field is required.", missing.Message);

            var change = await service.CreateAsync(new SubscriptionChangeCreateDto
            {
                SubscriptionId = subscription.Id, ChangedTime = new DateTime(2026, 5, 1), State = SubscriptionStatus.Suspended,
                ChangeReason = SubscriptionChangeReason.Leave, Remark = "holiday"
            });
            // The listed change carries its creator and its subscription as navigation properties,
            // and the creator is the logged-in admin.
            var listed = Assert.Single((await service.GetListAsync(new GetSubscriptionChangesInput { SubscriptionId = subscription.Id })).Items);
            Assert.Equal(("admin", "ZhangSan(zs)-Room101"), (listed.Creator!.UserName, listed.Subscription!.Name));
            Assert.Equal(subscription.Id, (await service.GetWithNavigationPropertiesAsync(change.Id)).Subscription!.Id);
            // The lookup filter "Room101" is only a fragment of the seeded subscription name, so
            // the lookup matches on part of the name.
            Assert.Equal(subscription.Id, Assert.Single((await service.GetSubscriptionLookupAsync(new LookupRequestDto { Filter = "Room101" })).Items).Id);

            // Updating with an empty DTO is rejected just as creating with one is.
            await Assert.ThrowsAsync<UserFriendlyException>(() => service.UpdateAsync(change.Id, new SubscriptionChangeUpdateDto()));
            await service.UpdateAsync(change.Id, new SubscriptionChangeUpdateDto
            {
                SubscriptionId = subscription.Id, ChangedTime = new DateTime(2026, 5, 2), State = SubscriptionStatus.Suspended,
                ChangeReason = SubscriptionChangeReason.Sickness, Remark = "flu"
            });
            Assert.Equal(("flu", SubscriptionChangeReason.Sickness), ((await service.GetAsync(change.Id)).Remark, (await service.GetAsync(change.Id)).ChangeReason));

            await service.DeleteAsync(change.Id);
            // After delete, reading the id throws EntityNotFoundException instead of returning
            // null.
            await Assert.ThrowsAsync<EntityNotFoundException>(() => service.GetAsync(change.Id));
        }

        [Fact]
        public async Task Subscription_item_changes_are_managed_and_exported_by_token()
        {
            var admin = Login("admin", TenantId, Grants);
            var item = SeedItem(SeedSubscription("s", admin.Id), "2026-05-01");
            var service = Get<ISubscriptionItemChangesAppService>();

            var changes = new List<SubscriptionItemChangeDto>();
            // Three changes on the same item, told apart only by Remark, so the later deletes can
            // be checked by which remark survives.
            foreach (var reason in new[] { "late", "early", "absent" })
            {
                changes.Add(await service.CreateAsync(new SubscriptionItemChangeCreateDto
                {
                    SubscriptionItemId = item.Id, ChangedTime = DateTime.UtcNow, State = SubscriptionItemStatus.Pending, Remark = reason
                }));
            }
            await service.UpdateAsync(changes[0].Id, new SubscriptionItemChangeUpdateDto
            {
                SubscriptionItemId = item.Id, ChangedTime = DateTime.UtcNow, State = SubscriptionItemStatus.Consumed, Remark = "late"
            });
            Assert.Equal(SubscriptionItemStatus.Consumed, (await service.GetAsync(changes[0].Id)).State);
            Assert.Equal("2026-05-01", (await service.GetWithNavigationPropertiesAsync(changes[0].Id)).SubscriptionItem!.Name);
            // An empty LookupRequestDto carries no filter, and the single seeded item is the only
            // result.
            Assert.Equal(item.Id, Assert.Single((await service.GetSubscriptionItemLookupAsync(new LookupRequestDto())).Items).Id);

            // The Excel export needs a token from GetDownloadTokenAsync; an unknown token is
            // refused further down with AbpAuthorizationException.
            var token = await service.GetDownloadTokenAsync();
            var file = await service.GetListAsExcelFileAsync(new SubscriptionItemChangeExcelDownloadDto { DownloadToken = token.Token });
            // The sheet is read with its first row as headers, so each row becomes a dictionary
            // keyed by column names such as Remark and SubscriptionItemName.
            var rows = file.GetStream().Query(useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(3, rows.Count);
            Assert.Contains(rows, r => (string)r["Remark"] == "absent" && (string)r["SubscriptionItemName"] == "2026-05-01");
            await Assert.ThrowsAsync<AbpAuthorizationException>(() =>
                service.GetListAsExcelFileAsync(new SubscriptionItemChangeExcelDownloadDto { DownloadToken = "unknown" }));

            // Three delete paths run in turn: the id list removes "absent", the Remark filter
            // removes "early", and deleting a random id completes without throwing, so only "late"
            // should remain.
            await service.DeleteByIdsAsync(new List<Guid> { changes[2].Id });
            await service.DeleteAllAsync(new GetSubscriptionItemChangesInput { Remark = "early" });
            await service.DeleteAsync(Guid.NewGuid());
            var left = Assert.Single((await service.GetListAsync(new GetSubscriptionItemChangesInput())).Items);
            Assert.Equal("late", left.SubscriptionItemChange.Remark);
        }

        [Fact]
        public async Task Subscription_item_observers_show_staff_consumer_payment_subscription_and_resource()
        {
            var admin = Login("admin", TenantId, Grants);
            var consumer = AddUser("zs", TenantId, "San", "Zhang");
            // Staff, resource, payment and item are seeded so that every navigation property of
            // the observer has a row to resolve.
            var staff = Seed(new Staff { TenantId = TenantId, Name = "Teacher Wang", IsActive = true });
            var resource = Seed(new Resource { TenantId = TenantId, Name = "Piano" });
            var subscription = SeedSubscription("piano", consumer.Id, resource.Id);
            var payment = Seed(new SubscriptionPayment { TenantId = TenantId, Description = "May", SubscriptionId = subscription.Id });
            var item = SeedItem(subscription, "lesson 1");
            var service = Get<ISubscriptionItemObserversAppService>();

            var attended = new DateTime(2026, 5, 1, 9, 30, 0, DateTimeKind.Utc);
            var observer = await service.CreateAsync(new SubscriptionItemObserverCreateDto
            {
                SubscriptionItemId = item.Id, ObserverId = staff.Id, ConsumerId = consumer.Id, AttendedDateTime = attended, IsPrincipal = true,
                Commission = 10, SubscriptionPaymentId = payment.Id, SubscriptionId = subscription.Id, ResourceId = resource.Id
            });

            // Filtering on IsPrincipal = true returns the observer that was created with that
            // flag.
            var listed = Assert.Single((await service.GetListAsync(new GetSubscriptionItemObserversInput { IsPrincipal = true })).Items).SubscriptionItemObserver;
            Assert.Equal(("Teacher Wang", "zs", "May", "piano", "Piano"),
                (listed.Observer!.Name, listed.Consumer!.UserName, listed.SubscriptionPayment!.Description, listed.Subscription!.Name, listed.Resource!.Name));
            // The expected date and time are built from the UTC attendance converted to local
            // time, so the check holds in any machine time zone; the expected TimeOnly keeps only
            // hour and minute.
            var local = attended.ToLocalTime();
            Assert.Equal((DateOnly.FromDateTime(local), new TimeOnly(local.Hour, local.Minute)), (listed.AttendedDate, listed.AttendedTime));
            Assert.Equal("lesson 1", (await service.GetWithNavigationPropertiesAsync(observer.Id)).SubscriptionItem!.Name);

            // A ConcurrencyStamp of "old" does not match the stored stamp, so the update is
            // rejected with a UserFriendlyException.
            var stale = await Assert.ThrowsAsync<UserFriendlyException>(() => service.UpdateAsync(observer.Id, new SubscriptionItemObserverUpdateDto
            {
                SubscriptionItemId = item.Id, ObserverId = staff.Id, ConsumerId = consumer.Id, AttendedDateTime = attended, ConcurrencyStamp = "old"
            }));
            // Passing the stamp that was just read lets the update through, and Commission moves
            // from 10 to 12.
            await service.UpdateAsync(observer.Id, new SubscriptionItemObserverUpdateDto
            {
                SubscriptionItemId = item.Id, ObserverId = staff.Id, ConsumerId = consumer.Id, AttendedDateTime = attended, Commission = 12,
                ConcurrencyStamp = (await service.GetAsync(observer.Id)).ConcurrencyStamp
            });
            Assert.Equal(12, (await service.GetAsync(observer.Id)).Commission);

            var token = await service.GetDownloadTokenAsync();
            var file = await service.GetListAsExcelFileAsync(new SubscriptionItemObserverExcelDownloadDto { DownloadToken = token.Token });
            // One observer exists, so the export has one data row below the header.
            Assert.Single(file.GetStream().Query(useHeaderRow: true));

            // DeleteAll by ObserverId removes the observers of that staff member, which leaves the
            // unfiltered list empty.
            await service.DeleteAllAsync(new GetSubscriptionItemObserversInput { ObserverId = staff.Id });
            Assert.Empty((await service.GetListAsync(new GetSubscriptionItemObserversInput())).Items);
        }
    }
}
