/*
 * Runs each subscription-related Quartz worker end to end against seeded tenants, students,
 * resources and subscriptions, then checks the rows it changed and the distributed events it
 * published. RunWorkerAsync calls the worker once and takes every job it enqueued out of the
 * scheduler. It then deserializes each job's arguments and runs the matching background job, each
 * in a fresh scope, so one pass covers both the worker's fan-out and the jobs' work. Read opens a
 * new scope and bypasses query filters, so results reflect what was saved rather than tracked
 * entities. The event recorder is shared across worker runs within a test, so a test that runs a
 * worker more than once clears it in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl.Matchers;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundJobs.Quartz;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Saas.Tenants;
using Xunit;
using Zaltavan.EC.EntityFrameworkCore;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Subscriptions;
using Zaltavan.EC.Subscriptions.BackgroundJobs;
using Zaltavan.EC.Subscriptions.BackgroundWorkers;
using Zaltavan.School.Grades;
using Zaltavan.School.Students;

namespace Zaltavan.EC.Tests.Subscriptions
{
    /// <summary>Records the events the jobs publish; registered by convention, as the program registers its handlers.</summary>
    public class BackgroundJobsTests : ECTestBase
    {
        /// <summary>
        /// Sets the will-expire notice window to three days; the will-expire test seeds
        /// subscriptions ending three days out and expects a remaining-day count of 3.
        /// </summary>
        public BackgroundJobsTests() : base(new() { ["Settings:EC.Subscription.SubscriptionExpireNotifyDayCount"] = "3" })
        {
            // One live tenant and one soft-deleted tenant: the item status test expects jobs only
            // for the live tenant and the host, so the deleted one must be skipped.
            Seed(new Tenant(TenantId, "school1"));
            Seed(new Tenant(OtherTenantId, "closed") { IsDeleted = true });
        }

        /// <summary>
        /// Filters the shared recorder's events down to one type, keeping the order the recorder
        /// holds them in.
        /// </summary>
        private List<T> Events<T>() => Get<EventRecorder>().Events.OfType<T>().ToList();

        /// <summary>Runs the worker as Quartz would, then each job it enqueued (the scheduler is stopped), each in a scope of its own.</summary>
        private async Task<List<TArgs>> RunWorkerAsync<TWorker, TArgs>() where TWorker : QuartzBackgroundWorkerBase
        {
            // The worker gets its own scope and a null Quartz context; what it leaves behind is
            // the jobs it enqueued in the scheduler.
            using (var scope = RootServices.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<TWorker>().Execute(null!);
            }
            var scheduler = Get<IScheduler>();
            var args = new List<TArgs>();
            // Job keys from every group are collected, so jobs queued for several tenants all come
            // back; in the item status test that is one per tenant plus the host.
            foreach (var key in await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()))
            {
                var job = (await scheduler.GetJobDetail(key))!;
                // Each queued job must be the ABP adapter for this argument type; a job of another
                // type fails here instead of being deserialized into the wrong shape.
                Assert.Equal(typeof(QuartzJobExecutionAdapter<TArgs>), job.JobType);
                // The arguments are stored as JSON under the manager's args key, so they are read
                // back with Json.NET into TArgs.
                args.Add(JsonConvert.DeserializeObject<TArgs>(job.JobDataMap.GetString(QuartzBackgroundJobManager.ArgsKey)!)!);
                // Deleting each job keeps later calls from seeing it again; the user subscription
                // test runs the same worker three times and would otherwise replay earlier jobs.
                await scheduler.DeleteJob(key);
            }
            foreach (var arg in args)
            {
                // Each job runs in a fresh scope, so one job's unit of work and DbContext are not
                // shared with the next.
                using var scope = RootServices.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IAsyncBackgroundJob<TArgs>>().ExecuteAsync(arg);
            }
            // The collected arguments are returned for tests that check what the worker asked for,
            // such as tenant ids and time windows.
            return args;
        }

        /// <summary>
        /// Reads one entity of any type by its Id column in a new scope, ignoring tenant and
        /// soft-delete filters and without tracking, so it sees the saved row; Single throws if the
        /// id is absent.
        /// </summary>
        private T Read<T>(Guid id) where T : class
        {
            using var scope = RootServices.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ECDbContext>().Set<T>().IgnoreQueryFilters().AsNoTracking()
                .Single(x => EF.Property<Guid>(x, "Id") == id);
        }

        /// <summary>
        /// Seeds a student and returns its user id, or Guid.Empty when withUser is false; the
        /// subscription helpers key on this user id rather than on the student id.
        /// </summary>
        private Guid Student(string name, bool isActive = true, Guid? gradeId = null, bool withUser = true) =>
            Seed(new Student
            {
                TenantId = TenantId, Name = name, SerialNumber = "S-" + name, IsActive = isActive, GradeId = gradeId,
                AppUserId = withUser ? AddUser(name, TenantId, name, "Zhang").Id : null
            }).AppUserId ?? Guid.Empty;

        /// <summary>
        /// Each resource gets a fresh resource type id unless one is given, so resources never
        /// share a type by accident.
        /// </summary>
        private Resource Resource(string name, int? waitingDays = null, bool oneTime = false, Guid? expiringResourceId = null,
            Guid? resourceTypeId = null, bool checkPaymentTotal = false) =>
            Seed(new Resource
            {
                TenantId = TenantId, Name = name, DisplayName = name, WaitingDayAfterExpire = waitingDays, IsOneTimeSubscription = oneTime,
                ExpiringResourceId = expiringResourceId, ResourceTypeId = resourceTypeId ?? Guid.NewGuid(),
                IsCheckSubscriptionPaymentTotalEnabled = checkPaymentTotal, IsActive = true
            });

        /// <summary>
        /// Subscriptions begin sixty days back, so every end date used in these tests falls after
        /// the start; a null end date means no end is set.
        /// </summary>
        private Subscription Subscription(Guid userId, Resource resource, DateTime? endUtc, bool isActive = true, decimal? amount = null) =>
            Seed(new Subscription
            {
                TenantId = TenantId, AppUserId = userId, ResourceId = resource.Id, ResourceTypeId = resource.ResourceTypeId, DisplayName = resource.Name,
                SubscriptionBeginDateUtc = DateTime.UtcNow.AddDays(-60), SubscriptionEndDateUtc = endUtc, IsActive = isActive, Amount = amount
            });

        [Fact]
        public async Task Item_status_worker_consumes_yesterdays_and_overdue_pending_items_of_each_tenant_and_the_host()
        {
            var yesterday = DateTime.Now.Date.AddDays(-1);
            // Builds an item spanning one whole local day: StartTime is local midnight in UTC and
            // EndTime is one second before the next local midnight, in UTC.
            SubscriptionItem Item(Guid? tenantId, DateTime localDay, SubscriptionItemStatus state = SubscriptionItemStatus.Pending) =>
                Seed(new SubscriptionItem
                {
                    TenantId = tenantId, Name = "Meal", SubscriptionId = Guid.NewGuid(), ConsumerId = Guid.NewGuid(), State = state, Amount = 50,
                    Refundable = true, StartTime = localDay.ToUniversalTime(), EndTime = localDay.AddDays(1).AddSeconds(-1).ToUniversalTime()
                });
            var yesterdays = Item(TenantId, yesterday);
            var overdue = Item(TenantId, yesterday.AddDays(-5));
            // Today's item lies after the window the worker passes, and the confirmed item is not
            // pending, so both must stay as they are.
            var todays = Item(TenantId, yesterday.AddDays(1));
            var confirmed = Item(TenantId, yesterday.AddDays(-5), SubscriptionItemStatus.Confirmed);
            var hosts = Item(null, yesterday);

            var args = await RunWorkerAsync<SubscriptionItemStatusUpdateWorker, SubscriptionItemStatusUpdateJobArgs>();

            // One job per live tenant, followed by one for the host (null tenant); the
            // soft-deleted tenant gets none.
            Assert.Equal(new Guid?[] { TenantId, null }, args.Select(x => x.TenantId));
            // Every job gets the same window, yesterday's local day in UTC, yet the five-day-old
            // item is consumed too, so overdue pending items before the window are included.
            Assert.All(args, x => Assert.Equal((yesterday.ToUniversalTime(), yesterday.AddDays(1).AddSeconds(-1).ToUniversalTime()), (x.BeginTime, x.EndTime)));
            foreach (var item in new[] { yesterdays, overdue, hosts }.Select(x => Read<SubscriptionItem>(x.Id)))
            {
                // A consumed item takes its Amount of 50 as ConsumedAmount, stops being refundable
                // and is stamped with its own EndTime as the consumption time.
                Assert.Equal((SubscriptionItemStatus.Consumed, 50m, false, item.EndTime), (item.State, item.ConsumedAmount, item.Refundable, item.ConsumedDateTime));
            }
            Assert.Equal(SubscriptionItemStatus.Pending, Read<SubscriptionItem>(todays.Id).State);
            Assert.Equal(SubscriptionItemStatus.Confirmed, Read<SubscriptionItem>(confirmed.Id).State);
        }

        [Fact]
        public async Task Expired_worker_ends_subscriptions_past_their_grace_days_or_moves_them_to_the_expiring_resource()
        {
            // Meals allows three grace days after expiry, and Trip is one-time. Room points at a
            // real follow-up resource, while Bus points at an id that exists nowhere.
            var meals = Resource("Meals", waitingDays: 3);
            var trip = Resource("Trip", oneTime: true);
            var roomAfter = Resource("Room (expired)");
            var room = Resource("Room", expiringResourceId: roomAfter.Id);
            var bus = Resource("Bus", expiringResourceId: Guid.NewGuid());
            var active = Student("San");
            var inactive = Student("Si", isActive: false);
            var now = DateTime.UtcNow;
            // Traced against the three-day grace: ended five days ago is past it and inGrace one
            // day ago is within it. Running ends five days ahead, and userGone belongs to no
            // seeded user.
            var ended = Subscription(active, meals, now.AddDays(-5));
            var inGrace = Subscription(active, meals, now.AddDays(-1));
            var oneTime = Subscription(inactive, trip, now.AddMinutes(-1));
            var moved = Subscription(active, room, now.AddDays(-2));
            var noFollowUp = Subscription(inactive, bus, now.AddDays(-2));
            var running = Subscription(active, meals, now.AddDays(5));
            var userGone = Subscription(Guid.NewGuid(), meals, now.AddDays(-5));

            await RunWorkerAsync<SubscriptionExpiredCheckWorker, SubscriptionExpiredCheckJobArgs>();

            var expired = Events<SubscriptionExpiredEto>().OrderBy(x => x.ResourceName).ThenBy(x => x.IsSendSms).ToList();
            // Four expiry events after sorting by name, then flag. Bus and Trip belong to the
            // inactive student and Meals to the unknown user, all without SMS. The other Meals
            // event is for the active student, with SMS. Room has none because it was moved.
            Assert.Equal(new[] { ("Bus", false), ("Meals", false), ("Meals", true), ("Trip", false) }, expired.Select(x => (x.ResourceName!, x.IsSendSms)));
            // expired[2] is the active student's Meals expiry; its expiring time is the stored UTC
            // end date converted to local time.
            Assert.Equal((ended.Id, "San", "S-San", "ZhangSan", ended.SubscriptionEndDateUtc!.Value.ToLocalTime()),
                (expired[2].SubscriptionId, expired[2].StudentName, expired[2].StudentNumber, expired[2].UserName, expired[2].ExpiringDateTime));
            var assigned = Assert.Single(Events<SubscriptionAssignedToAnotherResourceEto>());
            Assert.Equal(("Room", "San", true), (assigned.ResourceName, assigned.StudentName, assigned.IsSendSms));

            foreach (var id in new[] { ended.Id, oneTime.Id, noFollowUp.Id, userGone.Id })
            {
                Assert.Equal((SubscriptionStatus.Expired, false), (Read<Subscription>(id).State, Read<Subscription>(id).IsActive));
            }
            var movedNow = Read<Subscription>(moved.Id);
            // The moved subscription now points at the follow-up resource and stays active. Its
            // end date is cleared, and its display name is rebuilt from user name, student name
            // and the new resource name.
            Assert.Equal((roomAfter.Id, true, null, "ZhangSan(San)-Room (expired)"),
                (movedNow.ResourceId, movedNow.IsActive, movedNow.SubscriptionEndDateUtc, movedNow.DisplayName));
            // One is still within grace and the other has not ended, so both stay active.
            Assert.All(new[] { inGrace.Id, running.Id }, id => Assert.True(Read<Subscription>(id).IsActive));
            using (var scope = RootServices.CreateScope())
            {
                var changes = scope.ServiceProvider.GetRequiredService<ECDbContext>().SubscriptionChanges.IgnoreQueryFilters().ToList();
                Assert.Equal(SubscriptionChangeReason.Expire, changes.Single(x => x.SubscriptionId == ended.Id).ChangeReason);
                Assert.Equal(SubscriptionChangeReason.AssignToAnotherResource, changes.Single(x => x.SubscriptionId == moved.Id).ChangeReason);
                // Five change rows: four expiries and one reassignment.
                Assert.Equal(5, changes.Count);
            }

            var manager = Get<ISubscriptionManager>();
            // Ending by hand gives NotEnded both for a subscription that has not reached its end
            // and for one this run already expired.
            Assert.Equal(EndSubscriptionResult.NotEnded, await manager.EndSubscriptionAsync(Read<Subscription>(running.Id), meals, now));
            Assert.Equal(EndSubscriptionResult.NotEnded, await manager.EndSubscriptionAsync(Read<Subscription>(ended.Id), meals, now));
        }

        [Fact]
        public async Task Will_expire_worker_notifies_active_students_whose_renewable_subscription_ends_in_the_set_day_count()
        {
            var meals = Resource("Meals");
            var trip = Resource("Trip", oneTime: true);
            var active = Student("San");
            var inactive = Student("Si", isActive: false);
            // Three days from local now, in UTC, so the remaining-day count works out to the
            // configured 3.
            var inThreeDays = DateTime.Now.AddDays(3).ToUniversalTime();
            // Of these five only the first is reported: Trip is one-time and Si is inactive. The
            // fourth ends a day later, and the fifth subscription is inactive.
            Subscription(active, meals, inThreeDays);
            Subscription(active, trip, inThreeDays);
            Subscription(inactive, meals, inThreeDays);
            Subscription(active, meals, inThreeDays.AddDays(1));
            Subscription(active, meals, inThreeDays, isActive: false);

            await RunWorkerAsync<SubscriptionWillExpireCheckWorker, SubscriptionWillExpireCheckJobArgs>();

            var notice = Assert.Single(Events<SubscriptionWillExpireEto>());
            Assert.Equal((TenantId, "San", "S-San", "ZhangSan", "Meals", 3),
                (notice.TenantId, notice.StudentName, notice.StudentNumber, notice.UserName, notice.ResourceName, notice.SubscriptionRemainingDays));
        }

        [Fact]
        public async Task User_subscription_worker_lists_the_must_subscribe_types_that_active_students_of_the_ongoing_grade_lack()
        {
            var today = DateTime.Now.Date;
            // The 2026 grade ends today, so it counts as ongoing; the 2025 grade ended a month
            // ago.
            var grade = Seed(new Grade { TenantId = TenantId, Name = "2026", BeginDate = today.AddDays(-30), EndDate = today });
            var lastGrade = Seed(new Grade { TenantId = TenantId, Name = "2025", BeginDate = today.AddDays(-400), EndDate = today.AddDays(-31) });
            ResourceType Type(string name, bool must, int order) =>
                Seed(new ResourceType { TenantId = TenantId, Name = name, DisplayName = name, IsMustBeSubscribed = must, DisplayOrder = order });
            // Bus and Meals must be subscribed while Clubs need not be; DisplayOrder puts Meals
            // before Bus.
            var bus = Resource("Bus line 1", resourceTypeId: Type("Bus", true, 2).Id);
            Type("Meals", true, 1);
            Type("Clubs", false, 0);
            // San holds an active Bus subscription and lacks only Meals, while Si's Bus
            // subscription is inactive, so Si lacks both. Wu is inactive, Liu has no user and Qi
            // is in another grade, so none of those three is reported.
            Subscription(Student("San", gradeId: grade.Id), bus, null);
            Subscription(Student("Si", gradeId: grade.Id), bus, null, isActive: false);
            Student("Wu", isActive: false, gradeId: grade.Id);
            Student("Liu", gradeId: grade.Id, withUser: false);
            Student("Qi", gradeId: lastGrade.Id);

            await RunWorkerAsync<UserSubscriptionCheckWorker, UserSubscriptionCheckJobArgs>();

            // The order is asserted as recorded: San before Si, and within Si, Meals before Bus.
            Assert.Equal(new[] { ("San", "Meals"), ("Si", "Meals"), ("Si", "Bus") },
                Events<UserNotSubscribedResourceTypeEto>().Select(x => (x.StudentName!, x.ResourceTypeName!)));
            Assert.Equal(("ZhangSan", TenantId), (Events<UserNotSubscribedResourceTypeEto>()[0].UserName, Events<UserNotSubscribedResourceTypeEto>()[0].TenantId));

            // Without an ongoing grade every active student is checked.
            using (var scope = RootServices.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<ECDbContext>();
                // Ending the grade yesterday means no grade covers today, which the next assertion
                // confirms.
                db.Grades.IgnoreQueryFilters().Single(x => x.Id == grade.Id).EndDate = today.AddDays(-1);
                db.SaveChanges();
            }
            Assert.Null(await Get<IGradeAppService>().GetOnGoingGradeAsync(TenantId));
            // Cleared so only this run's events are counted.
            Get<EventRecorder>().Events.Clear();
            await RunWorkerAsync<UserSubscriptionCheckWorker, UserSubscriptionCheckJobArgs>();
            // Qi is now checked and lacks both types: two events for Qi, one for San and two for
            // Si. Wu and Liu still stay out.
            Assert.Equal(new[] { "Qi", "Qi", "San", "Si", "Si" }, Events<UserNotSubscribedResourceTypeEto>().Select(x => x.StudentName).OrderBy(x => x));

            // Students past the first page, and one whose user is gone, are checked too.
            for (var i = 0; i < LimitedResultRequestDto.MaxMaxResultCount; i++)
            {
                Student($"Z{i:D4}");
            }
            Seed(new Student { TenantId = TenantId, Name = "Ba", IsActive = true, AppUserId = Guid.NewGuid() });
            Get<EventRecorder>().Events.Clear();
            await RunWorkerAsync<UserSubscriptionCheckWorker, UserSubscriptionCheckJobArgs>();
            // The loop's students plus Qi, San, Si and Ba make 1004 distinct names, so nobody is
            // lost at the page limit or skipped for a missing user.
            Assert.Equal(1004, Events<UserNotSubscribedResourceTypeEto>().Select(x => x.StudentName).Distinct().Count());
        }

        [Fact]
        public async Task Payment_total_worker_reports_checked_active_subscriptions_paid_below_their_amount()
        {
            var meals = Resource("Meals", checkPaymentTotal: true);
            var clubs = Resource("Clubs");
            var san = Student("San");
            var si = Student("Si", isActive: false);
            // Seeds a payment whose actual and requested amounts match, in the given state.
            void Pay(Subscription s, decimal amount, SubscriptionPaymentStatus state = SubscriptionPaymentStatus.Succeeded) =>
                Seed(new SubscriptionPayment { TenantId = TenantId, SubscriptionId = s.Id, ActualAmount = amount, Amount = amount, PaymentState = state });
            // 300 is due: 100 succeeded plus 80 completed make 180 counted, and the 120 not paid
            // is ignored.
            var short1 = Subscription(san, meals, null, amount: 300);
            Pay(short1, 100);
            Pay(short1, 80, SubscriptionPaymentStatus.Completed);
            Pay(short1, 120, SubscriptionPaymentStatus.NotPaid);
            // Nothing is paid against 100 and the student is inactive, so it is reported with
            // total 0 and no SMS.
            var short2 = Subscription(si, meals, null, amount: 100);
            // This one is fully paid; the next three are on an unchecked resource, inactive, or
            // without an amount. None of these four is reported.
            var paid = Subscription(san, meals, null, amount: 200);
            Pay(paid, 200);
            Subscription(san, clubs, null, amount: 300);
            Subscription(san, meals, null, isActive: false, amount: 300);
            Subscription(san, meals, null);

            await RunWorkerAsync<SubscriptionPaymentTotalCheckWorker, SubscriptionPaymentTotalCheckJobArgs>();

            // Sorted by amount descending, so short1 (300) comes before short2 (100).
            Assert.Equal(new[] { (short1.Id, 300m, 180m, "San", true), (short2.Id, 100m, 0m, "Si", false) },
                Events<SubscriptionPaymentTotalInsufficientEto>().OrderByDescending(x => x.Amount)
                    .Select(x => (x.SubscriptionId, x.Amount, x.TotalPaymentAmount, x.StudentName!, x.IsSendSms)));
        }
    }
}
