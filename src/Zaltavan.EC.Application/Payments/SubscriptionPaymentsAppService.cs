/*
 * Manages subscription payment records. It lists and exports them, enriched with payment,
 * charge-item and user data. It creates new records by pricing the purchase and working out the
 * covered date range. It turns a confirmed payment into subscription changes plus per-day or
 * per-use subscription items. Creation and confirmation share one HTTP session entry,
 * "SubscriptionPaymentInfo", holding a ProcessPaymentRequest whose PaymentGuid is reused within a
 * configurable interval and cleared once the work completes. The expected order is CreateAsync,
 * then ConfirmPaymentAsync, which calls UpdateSubscriptionForPaymentAsync; that dispatches to one
 * of four success handlers, each of which updates the subscription and then runs
 * CreateSubscriptionItemsAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Content;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using MiniExcelLibs;
using Volo.Abp;
using Volo.Abp.Users;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Zaltavan.EC.Shared;
using Volo.Abp.Domain.Repositories;
using EasyAbp.PaymentService.Payments;
using Microsoft.AspNetCore.Http;
using Zaltavan.EC.Resources;
using EasyAbp.PaymentService.Refunds;
using Volo.Abp.Identity;
using Volo.Abp.SettingManagement;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Timing;
using Zaltavan.EC.Subscriptions;
using Volo.Abp.Settings;
using Volo.Saas.Tenants;
using Zaltavan.FM;
using Volo.Abp.EventBus.Distributed;
using Zaltavan.School.Students;
using Zaltavan.School.Contacts;
using Volo.Abp.Data;
using Microsoft.Extensions.Logging;
using Zaltavan.FM.Charges;
using Zaltavan.FM.Payments;
using Zaltavan.EC.Permissions;

namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Turning RemoteService off keeps ABP from exposing this class as an automatic HTTP API. The
    /// class-level Authorize demands the SubscriptionPayments default permission on every method.
    /// Delete, Create and Edit add their own stricter permissions, and the Excel download opts out
    /// with AllowAnonymous and checks a download token instead.
    /// </summary>
    [RemoteService(IsEnabled = false)]
    [Authorize(ECPermissions.SubscriptionPayments.Default)]
    public class SubscriptionPaymentsAppService : ECAppService, ISubscriptionPaymentsAppService
    {
        /// <summary>
        /// Short-lived Excel download tokens keyed by the token string itself.
        /// GetDownloadTokenAsync writes the entries and GetListAsExcelFileAsync checks them.
        /// </summary>
        private readonly IDistributedCache<SubscriptionPaymentExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
        private readonly ISubscriptionPaymentRepository _subscriptionPaymentRepository;
        private readonly IRepository<Subscription, Guid> _subscriptionRepository;
        private readonly ISubscriptionItemRepository _subscriptionItemRepository;
        private readonly IRepository<Resource, Guid> _resourceRepository;
        private readonly IRepository<MeasureUnit, Guid> _measureUnitRepository;
        private readonly IRepository<IdentityUser, Guid> _appUserRepository;
        private readonly IPaymentGatewayStore _paymentGatewayStore;
        private readonly ISubscriptionManager _subscriptionManager;
        private readonly IPaymentRepository _paymentRepository;
        private readonly ISubscriptionPaymentManager _subscriptionPaymentManager;
        private readonly IChargeItemAppService _chargeItemAppService;
        private readonly IPaymentMethodAppService _paymentMethodAppService;
        private readonly IStudentsAppService _studentsAppService;
        private readonly IContactPersonAppService _contactPersonAppService;
        private readonly SubscriptionItemManager _subscriptionItemManager;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Resolved on every access from the current HttpContext. CreateAsync, ConfirmPaymentAsync,
        /// GeneratePaymentGuidAsync and the unit-of-work callback in CreateAsync therefore need a
        /// live request with session support; outside a request HttpContext is null.
        /// </summary>
        private ISession _session => _httpContextAccessor.HttpContext.Session;
        private readonly ISettingManager _settingManager;
        private readonly ISettingProvider _settingProvider;

        public SubscriptionPaymentsAppService(
            ISubscriptionPaymentRepository subscriptionPaymentRepository,
            IDistributedCache<SubscriptionPaymentExcelDownloadTokenCacheItem, string> excelDownloadTokenCache,
            IRepository<Subscription, Guid> subscriptionRepository,
            ISubscriptionItemRepository subscriptionItemRepository,
            IRepository<Resource, Guid> resourceRepository,
            IRepository<MeasureUnit, Guid> measureUnitRepository,
            IRepository<IdentityUser, Guid> appUserRepository,
            IPaymentGatewayStore paymentGatewayStore,
            ISubscriptionManager subscriptionManager,
            IPaymentRepository paymentRepository,
            ISubscriptionPaymentManager subscriptionPaymentManager,
            IChargeItemAppService chargeItemAppService,
            IPaymentMethodAppService paymentMethodAppService,
            IStudentsAppService studentsAppService,
            IContactPersonAppService contactPersonAppService,
            SubscriptionItemManager subscriptionItemManager,
            IDistributedEventBus distributedEventBus,
            IHttpContextAccessor httpContextAccessor,
            ISettingManager settingManager,
            ISettingProvider settingProvider)
        {
            _subscriptionPaymentRepository = subscriptionPaymentRepository;
            _excelDownloadTokenCache = excelDownloadTokenCache;
            _subscriptionRepository = subscriptionRepository;
            _subscriptionItemRepository = subscriptionItemRepository;
            _resourceRepository = resourceRepository;
            _measureUnitRepository = measureUnitRepository;
            _appUserRepository = appUserRepository;
            _paymentGatewayStore = paymentGatewayStore;
            _subscriptionManager = subscriptionManager;
            _distributedEventBus = distributedEventBus;

            _paymentRepository = paymentRepository;
            _subscriptionPaymentManager = subscriptionPaymentManager;
            _chargeItemAppService = chargeItemAppService;
            _paymentMethodAppService = paymentMethodAppService;
            _studentsAppService = studentsAppService;
            _contactPersonAppService = contactPersonAppService;
            _subscriptionItemManager = subscriptionItemManager;
            _httpContextAccessor = httpContextAccessor;

            _settingManager = settingManager;
            _settingProvider = settingProvider;
        }

        /// <summary>
        /// Returns one page of payments with their navigation properties, then fills display-only
        /// fields row by row. Each enrichment below is a separate awaited lookup, so the number of
        /// queries grows with MaxResultCount.
        /// </summary>
        public virtual async Task<PagedResultDto<SubscriptionPaymentWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionPaymentsInput input)
        {
            // The count and the page take the same filter arguments, so TotalCount describes the
            // whole filtered set. Only the page call receives sorting, MaxResultCount and
            // SkipCount.
            var totalCount = await _subscriptionPaymentRepository.GetCountAsync(input.FilterText, input.Number, input.Description, input.GatewayType, input.PaymentState, input.PaymentPeriodType, input.AmountMin, input.AmountMax, input.ResourceBeginDateUtcMin, input.ResourceBeginDateUtcMax, input.ResourceEndDateUtcMin, input.ResourceEndDateUtcMax, input.HourCountMin, input.HourCountMax, input.DayCountMin, input.DayCountMax, input.TransactionNumber, input.BillNumber, input.IsRecurring, input.PaymentId, input.PaidTimeMin, input.PaidTimeMax, input.CompletionTimeMin, input.CompletionTimeMax, input.CanceledTimeMin, input.CanceledTimeMax, input.CancellationReason, input.Currency, input.DiscountMin, input.DiscountMax, input.ActualAmountMin, input.ActualAmountMax, input.RefundAmountMin, input.RefundAmountMax, input.CustomerRemark, input.StaffRemark, input.ResourcePaymentType, input.HourlyCountMin, input.HourlyCountMax, input.DailyCountMin, input.DailyCountMax, input.WeeklyCountMin, input.WeeklyCountMax, input.MonthlyCountMin, input.MonthlyCountMax, input.YearlyCountMin, input.YearlyCountMax, input.Refundable, input.RefundableReason, input.NegativeResourceBeginDateUtcMin, input.NegativeResourceBeginDateUtcMax, input.NegativeResourceEndDateUtcMin, input.NegativeResourceEndDateUtcMax, input.SubscriptionCountMin, input.SubscriptionCountMax, input.SubscriptionId, input.ResourceId, input.AppUserId);
            var items = await _subscriptionPaymentRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Number, input.Description, input.GatewayType, input.PaymentState, input.PaymentPeriodType, input.AmountMin, input.AmountMax, input.ResourceBeginDateUtcMin, input.ResourceBeginDateUtcMax, input.ResourceEndDateUtcMin, input.ResourceEndDateUtcMax, input.HourCountMin, input.HourCountMax, input.DayCountMin, input.DayCountMax, input.TransactionNumber, input.BillNumber, input.IsRecurring, input.PaymentId, input.PaidTimeMin, input.PaidTimeMax, input.CompletionTimeMin, input.CompletionTimeMax, input.CanceledTimeMin, input.CanceledTimeMax, input.CancellationReason, input.Currency, input.DiscountMin, input.DiscountMax, input.ActualAmountMin, input.ActualAmountMax, input.RefundAmountMin, input.RefundAmountMax, input.CustomerRemark, input.StaffRemark, input.ResourcePaymentType, input.HourlyCountMin, input.HourlyCountMax, input.DailyCountMin, input.DailyCountMax, input.WeeklyCountMin, input.WeeklyCountMax, input.MonthlyCountMin, input.MonthlyCountMax, input.YearlyCountMin, input.YearlyCountMax, input.Refundable, input.RefundableReason, input.NegativeResourceBeginDateUtcMin, input.NegativeResourceBeginDateUtcMax, input.NegativeResourceEndDateUtcMin, input.NegativeResourceEndDateUtcMax, input.SubscriptionCountMin, input.SubscriptionCountMax, input.SubscriptionId, input.ResourceId, input.AppUserId, input.Sorting, input.MaxResultCount, input.SkipCount);
            foreach (var item in items)
            {
                // A non-empty user id on the payment triggers a load of the IdentityUser for the
                // linked subscription's AppUserId into the AppUser slot before mapping, so the DTO
                // carries that user.
                if (item.SubscriptionPayment.AppUserId != Guid.Empty)
                {
                    item.AppUser = await _appUserRepository.GetAsync(item.Subscription.AppUserId);
                }
            }
            // Mapping happens once for the whole page; the remaining enrichment writes onto the
            // DTOs, not the entities.
            var result = ObjectMapper.Map<List<SubscriptionPaymentWithNavigationProperties>, List<SubscriptionPaymentWithNavigationPropertiesDto>>(items);
            foreach (var item in result)
            {
                // Stored range dates are UTC; they are shown in the server's local time, and stay
                // null when the payment has no range.
                item.ResourceBeginDate = item.SubscriptionPayment.ResourceBeginDateUtc?.ToLocalTime();
                item.ResourceEndDate = item.SubscriptionPayment.ResourceEndDateUtc?.ToLocalTime();

                // Only face-to-face payments record which offline payment method was used. It is
                // stored as an extra property on the payment item whose type is
                // SubscriptionPaymentOrder and whose key is this record's Id as a string.
                if (item.SubscriptionPayment.PaymentId.HasValue)
                {
                    var payment = await _paymentRepository.GetAsync(item.SubscriptionPayment.PaymentId.Value);
                    if (payment != null && payment.PaymentMethod == "FaceToFacePay")
                    {
                        foreach (var paymentItem in payment.PaymentItems.Where(x => x.ItemType == "SubscriptionPaymentOrder" && x.ItemKey == item.SubscriptionPayment.Id.ToString()))
                        {
                            if (paymentItem.HasProperty("PaymentMethodId"))
                            {
                                // A missing or empty PaymentMethodId is read as Guid.Empty and
                                // skipped. If several items match, each overwrites the DTO fields,
                                // so the last one with a method wins.
                                var paymentMethodId = paymentItem.GetProperty("PaymentMethodId", Guid.Empty);
                                if (paymentMethodId != Guid.Empty)
                                {
                                    var paymentMethod = await _paymentMethodAppService.GetAsync(paymentMethodId);
                                    item.PaymentMethodId = paymentMethodId;
                                    item.PaymentMethodName = paymentMethod.DisplayName;
                                }
                            }
                        }
                    }
                }

                // A charge item whose transaction number equals this payment's Number marks the
                // payment as reconciled. It also exposes the charge item's serial number,
                // description and id. With no match the flag is false and those fields stay unset.
                var chargeItem = await _chargeItemAppService.GetByTransactionNumberAsync(item.SubscriptionPayment.Number);
                if (chargeItem is not null)
                {
                    item.IsAccountChecked = true;
                    item.ChargeItemNumber = chargeItem.SerialNumber;
                    item.ChargeItemDescription = chargeItem.Description;
                    item.ChargeItemId = chargeItem.Id;
                }
                else
                {
                    item.IsAccountChecked = false;
                }

                // Creator and last modifier are each resolved by a separate user lookup and mapped
                // to user DTOs for the audit columns.
                if (item.SubscriptionPayment.CreatorId.HasValue)
                {
                    item.SubscriptionPayment.Creator = ObjectMapper.Map<IdentityUser, IdentityUserDto>(await _appUserRepository.GetAsync(item.SubscriptionPayment.CreatorId.Value));
                }
                if (item.SubscriptionPayment.LastModifierId.HasValue)
                {
                    item.SubscriptionPayment.Modifier = ObjectMapper.Map<IdentityUser, IdentityUserDto>(await _appUserRepository.GetAsync(item.SubscriptionPayment.LastModifierId.Value));
                }

                // Tells the UI whether items already exist for this subscription and payment pair,
                // that is, whether CreateSubscriptionItemsAsync has run for it.
                item.HasCreatedSubscriptionItem = await _subscriptionItemManager.IsExistingAsync(item.Subscription.Id, item.SubscriptionPayment.Id);
            }
            return new PagedResultDto<SubscriptionPaymentWithNavigationPropertiesDto>
            {
                TotalCount = totalCount,
                Items = result
            };
        }

        /// <summary>
        /// Single-record version of the list enrichment, plus money totals for the subscription
        /// formatted as currency strings. The payment-method lookup follows the same rule as in
        /// GetListAsync. Charge-item, creator, modifier and item-existence enrichment are not done
        /// here.
        /// </summary>
        public virtual async Task<SubscriptionPaymentWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetWithNavigationPropertiesAsync(id);
            // As in the list, a non-empty user id on the payment loads the subscription owner's
            // IdentityUser into AppUser before mapping.
            if (subscriptionPayment.SubscriptionPayment.AppUserId != Guid.Empty)
            {
                subscriptionPayment.AppUser = await _appUserRepository.GetAsync(subscriptionPayment.Subscription.AppUserId);
            }
            var result = ObjectMapper.Map<SubscriptionPaymentWithNavigationProperties, SubscriptionPaymentWithNavigationPropertiesDto>(subscriptionPayment);
            result.ResourceBeginDate = result.SubscriptionPayment.ResourceBeginDateUtc?.ToLocalTime();
            result.ResourceEndDate = result.SubscriptionPayment.ResourceEndDateUtc?.ToLocalTime();

            if (result.SubscriptionPayment.PaymentId.HasValue)
            {
                var payment = await _paymentRepository.GetAsync(result.SubscriptionPayment.PaymentId.Value);
                if (payment != null && payment.PaymentMethod == "FaceToFacePay")
                {
                    foreach (var paymentItem in payment.PaymentItems.Where(x => x.ItemType == "SubscriptionPaymentOrder" && x.ItemKey == result.SubscriptionPayment.Id.ToString()))
                    {
                        if (paymentItem.HasProperty("PaymentMethodId"))
                        {
                            var paymentMethodId = paymentItem.GetProperty("PaymentMethodId", Guid.Empty);
                            if (paymentMethodId != Guid.Empty)
                            {
                                var paymentMethod = await _paymentMethodAppService.GetAsync(paymentMethodId);
                                result.PaymentMethodId = paymentMethodId;
                                result.PaymentMethodName = paymentMethod.DisplayName;
                            }
                        }
                    }
                }
            }

            // Turns the current culture name into a specific culture, so a neutral language-only
            // name gets its default region. The "C" format below then uses a region's currency
            // symbol and decimal rules.
            var cultureName = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).Name;
            var currentCultureInfo = new CultureInfo(cultureName);
            // Total paid across the whole subscription, asked of the payment manager under the
            // subscription's own tenant rather than the current one.
            var subscriptionCumulativePaymentAmount = await _subscriptionPaymentManager.GetSubscriptionCumulativePaymentAmountAsync(result.Subscription.TenantId, result.Subscription.Id);
            result.SubscriptionCumulativePaymentAmount = subscriptionCumulativePaymentAmount;
            result.SubscriptionCumulativePaymentAmountString = subscriptionCumulativePaymentAmount.ToString("C", currentCultureInfo);

            // The second query covers the window from tomorrow's local midnight to this payment's
            // local end date. Its result supplies both the current cumulative amount and the
            // amount refundable through subscription items. A payment with no end date passes null
            // as the window end.
            var resourceBeginDate = Clock.Now.Date.AddDays(1);
            var resourceEndDate = result.SubscriptionPayment.ResourceEndDateUtc?.ToLocalTime();
            var subscriptionCurrentCumulativePaymentAmountResult = await _subscriptionPaymentManager.GetSubscriptionCurrentCumulativePaymentAmountAsync(result.Subscription.TenantId, result.Subscription.Id, resourceBeginDate, resourceEndDate);
            result.SubscriptionCurrentCumulativePaymentAmount = subscriptionCurrentCumulativePaymentAmountResult.Amount;
            result.SubscriptionCurrentCumulativePaymentAmountString = subscriptionCurrentCumulativePaymentAmountResult.Amount.ToString("C", currentCultureInfo);
            result.SubscriptionRefundableAmount = subscriptionCurrentCumulativePaymentAmountResult.RefundableAmountBySubscriptionItems;
            result.SubscriptionRefundableAmountString = subscriptionCurrentCumulativePaymentAmountResult.RefundableAmountBySubscriptionItems.ToString("C", currentCultureInfo);

            return result;
        }

        public virtual async Task<SubscriptionPaymentDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<SubscriptionPayment, SubscriptionPaymentDto>(await _subscriptionPaymentRepository.GetAsync(id));
        }

        /// <summary>
        /// Paged lookup for selection lists, filtered by display name only when the filter is not
        /// blank.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync(LookupRequestDto input)
        {
            var query = (await _subscriptionRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.DisplayName != null && x.DisplayName.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Subscription>();
            // TotalCount is counted synchronously on the filtered but unpaged query, after the
            // page has been fetched.
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Subscription>, List<LookupDto<Guid>>>(lookupData)
            };
        }

        /// <summary>
        /// Same lookup pattern for resources. The LookupDto key is nullable here because a
        /// payment's ResourceId is optional.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetResourceLookupAsync(LookupRequestDto input)
        {
            var query = (await _resourceRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.DisplayName != null && x.DisplayName.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Resource>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid?>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Resource>, List<LookupDto<Guid?>>>(lookupData)
            };
        }

        /// <summary>
        /// Same lookup pattern for users, filtered by UserName instead of a display name.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetAppUserLookupAsync(LookupRequestDto input)
        {
            var query = (await _appUserRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.UserName != null && x.UserName.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<IdentityUser>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<IdentityUser>, List<LookupDto<Guid>>>(lookupData)
            };
        }

        /// <summary>
        /// Deletes the record by id through the repository; nothing else that points at the record
        /// is changed by this method.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionPayments.Delete)]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _subscriptionPaymentRepository.DeleteAsync(id);
        }

        /// <summary>
        /// Builds and inserts a new payment record. It validates the ids, prices the purchase,
        /// optionally switches the subscription to recurring, derives local begin and end dates and
        /// a day count, converts them to UTC with an inclusive end, checks the placement interval,
        /// refreshes the session request, then maps and saves. No payment is completed here;
        /// ConfirmPaymentAsync does that later.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionPayments.Create)]
        public virtual async Task<SubscriptionPaymentDto> CreateAsync(SubscriptionPaymentCreateDto input)
        {
            // Guid defaults are rejected before any lookup with a localized "field is required"
            // message, logged at warning level.
            if (input.SubscriptionId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["Subscription"]], null, null, null, LogLevel.Warning);
            }

            if (input.AppUserId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["AppUser"]], null, null, null, LogLevel.Warning);
            }

            // Without a ResourceId, targetResource is a freshly constructed Resource and
            // targetResourceName stays empty. Both are still passed on to pricing and to the
            // description.
            string targetResourceName = string.Empty;
            Resource targetResource = new();
            if (input.ResourceId.HasValue)
            {
                targetResource = await _resourceRepository.GetAsync(input.ResourceId.Value);
                targetResourceName = targetResource.DisplayName;
            }

            // The subscription and the resource it currently points to are loaded separately from
            // the target resource. The current resource supplies IsOneTimeSubscription for the
            // extend/upgrade rule and PeriodicDayCount for periodic charging. ABP's GetAsync
            // throws when either id is unknown.
            var subscription = await _subscriptionRepository.GetAsync(input.SubscriptionId);
            var resource = await _resourceRepository.GetAsync(subscription.ResourceId);
            decimal paymentAmount = 0;
            // Customized periods take the operator's price as is, with null meaning 0. Every other
            // period type is priced by CalculatePaymentAmountAsync.
            if (input.PaymentPeriodType == PaymentPeriodType.Customized)
            {
                paymentAmount = input.CustomizedPrice ?? 0;
                if (input.ResourceEndDate.HasValue && subscription.SubscriptionEndDateUtc != null
                    && input.ResourceEndDate < subscription.SubscriptionEndDateUtc.Value.ToLocalTime())
                {
                    // An end date earlier than the current subscription end is allowed for
                    // customized payments; it is treated as a rollback and only logged.
                    Logger.LogWarning("Warning! The extended resource end date is less than the subscription end date, it should be for a rollback action");
                }
            }
            else
            {
                paymentAmount = await CalculatePaymentAmountAsync(targetResource, subscription, input);
            }

            // Choosing recurring payment switches the subscription's payment type at once. The
            // update is not auto-saved, so it is written with the rest of the unit of work.
            if (subscription is not null && input.RecurringPaymentEnabled)
            {
                subscription.PaymentType = SubscriptionPaymentType.Recurring;
                await _subscriptionRepository.UpdateAsync(subscription, false);
            }

            // The serial number is allocated by the payment manager within the subscription's
            // tenant and stored as Number. GetListAsync later matches Number against charge-item
            // transaction numbers.
            var number = await _subscriptionPaymentManager.GetNewSerialNumberAsync(subscription!.TenantId);

            // The requested end date becomes an exclusive bound: the time is dropped, one day is
            // added, then ExtendDayCount more days. An input end of day D at 15:00 with
            // ExtendDayCount 3 gives midnight at the start of D+4. The UTC conversion below
            // subtracts one second, so the stored end is D+3 23:59:59.
            DateTime? resourceBeginDate = null;
            DateTime? resourceEndDate = input.ResourceEndDate?.Date;
            if (resourceEndDate.HasValue)
            {
                resourceEndDate = resourceEndDate.Value.Date.AddDays(1);
                if (input.ExtendDayCount != null)
                {
                    resourceEndDate = resourceEndDate.Value.AddDays((double)input.ExtendDayCount);
                }
            }

            // Chooses the local begin date by payment kind. Any ResourcePaymentType not listed in
            // the switch leaves resourceBeginDate null.
            switch (input.ResourcePaymentType)
            {
                case ResourcePaymentType.New:
                case ResourcePaymentType.BuyNow:
                    // New and buy-now purchases start at midnight of the requested begin date, or
                    // today when none is given.
                    resourceBeginDate = (input.ResourceBeginDate ?? Clock.Now).Date;
                    if (subscription.SubscriptionType == SubscriptionType.CountCard)
                    {
                        // Count cards get no implicit start: without an input begin date the begin
                        // stays null.
                        resourceBeginDate = input.ResourceBeginDate?.Date;
                    }
                    break;
                // Extensions and upgrades continue from the current subscription, so the
                // interrupt-and-restart setting and the current resource's one-time flag decide
                // how a gap is handled.
                case ResourcePaymentType.Extend://延长续费
                case ResourcePaymentType.Upgrade://升级续费
                    bool isSubscriptionInterruptAndRestartAllowed = await _settingProvider.GetAsync<bool>("EC.Subscription.AllowSubscriptionInterruptAndRestart");
                    if (isSubscriptionInterruptAndRestartAllowed || resource.IsOneTimeSubscription)
                    {
                        // With restart allowed, a running subscription continues one second after
                        // its stored UTC end, shown in local time; with an end stored as local
                        // 23:59:59 that is the next local midnight. A subscription that has
                        // already ended restarts today instead of backdating to its old end.
                        resourceBeginDate = (!subscription.IsSubscriptionEnded()
                                                    ? (subscription.SubscriptionEndDateUtc?.AddSeconds(1).ToLocalTime() ?? (input.ResourceBeginDate ?? Clock.Now).Date)
                                                    : Clock.Now.Date);
                    }
                    else
                    {
                        // Without restart, the new range always follows the old end, even when
                        // that end is in the past. Only a subscription with no end date falls back
                        // to the requested begin date or today.
                        resourceBeginDate = subscription.SubscriptionEndDateUtc?.AddSeconds(1).ToLocalTime() ?? (input.ResourceBeginDate ?? Clock.Now).Date;
                        // A customized payment whose requested end date equals the current end
                        // date would otherwise start after that day and cover nothing. For a
                        // current end of D 23:59:59 and an input end of D, the end is D+1 00:00
                        // and the begin would also be D+1 00:00; moving the begin to D 00:00 gives
                        // a one-day range.
                        if (input.PaymentPeriodType == PaymentPeriodType.Customized && resourceEndDate.HasValue
                            && subscription.SubscriptionEndDateUtc.HasValue
                            && resourceEndDate.Value.AddDays(-1).Date == subscription.SubscriptionEndDateUtc.Value.ToLocalTime().Date)
                        {
                            resourceBeginDate = subscription.SubscriptionEndDateUtc?.ToLocalTime().Date ?? (input.ResourceBeginDate ?? Clock.Now).Date;
                        }
                    }
                    // For count cards, extensions and upgrades start one second after the current
                    // end, or null when the subscription has no end date, regardless of the branch
                    // above.
                    if (subscription.SubscriptionType == SubscriptionType.CountCard)
                    {
                        resourceBeginDate = subscription.SubscriptionEndDateUtc?.AddSeconds(1).ToLocalTime();
                    }
                    break;
            }

            // dayCount is the covered length in days; it is stored rounded on the record.
            // Customized periods derive it from the dates themselves.
            double dayCount = 0;
            if (input.PaymentPeriodType == PaymentPeriodType.Customized)
            {
                // When only a begin exists, the end is built from ExtendDayCount, truncated to
                // whole days for AddDays.
                if (resourceBeginDate.HasValue && resourceEndDate == null && input.ExtendDayCount is not null)
                {
                    resourceEndDate = resourceBeginDate.Value.AddDays((int)input.ExtendDayCount);
                    dayCount = input.ExtendDayCount!.Value;
                }
                // Otherwise the span between the two dates is the day count. A negative span is a
                // rollback: begin then moves back one day while dayCount keeps the negative value.
                // For example, begin D+5 and end D+3 give dayCount -2 and begin D+4.
                if (resourceBeginDate.HasValue && resourceEndDate.HasValue)
                {
                    TimeSpan? timeSpan = resourceEndDate - resourceBeginDate;
                    dayCount = timeSpan.Value.TotalDays;
                    if (dayCount < 0 || (resourceEndDate < resourceBeginDate))
                    {
                        resourceBeginDate = resourceBeginDate.Value.AddDays(-1);
                    }
                }
            }
            else
            {
                // Non-customized periods start from the tenant's charging-mode setting, and the
                // period type then overrides it. The checks run in order, so Test, Periodic,
                // DailyPrice and WeeklyPrice win before the numeric test, and YearlyPrice is
                // checked last. Any value matching none of them keeps the configured mode.
                var subscriptionChargingMode = (SubscriptionChargingMode)await _settingProvider.GetAsync<int>("EC.Subscription.SubscriptionChargingMode");
                // The period type's integer value is reused as a day count or multiplier in
                // several branches below.
                var paymentPeriodDayCount = (int)input.PaymentPeriodType;
                if (input.PaymentPeriodType == PaymentPeriodType.Test)
                {
                    subscriptionChargingMode = SubscriptionChargingMode.Custom;
                }
                else if (input.PaymentPeriodType == PaymentPeriodType.Periodic)
                {
                    subscriptionChargingMode = SubscriptionChargingMode.Periodic;
                }
                else if (input.PaymentPeriodType == PaymentPeriodType.DailyPrice)
                {
                    subscriptionChargingMode = SubscriptionChargingMode.Daily;
                }
                else if (input.PaymentPeriodType == PaymentPeriodType.WeeklyPrice)
                {
                    subscriptionChargingMode = SubscriptionChargingMode.Weekly;
                }
                else if (paymentPeriodDayCount >= 30 && paymentPeriodDayCount <= 330 && paymentPeriodDayCount % 30 == 0)
                {
                    subscriptionChargingMode = SubscriptionChargingMode.Monthly;
                }
                else if (input.PaymentPeriodType == PaymentPeriodType.YearlyPrice)
                {
                    subscriptionChargingMode = SubscriptionChargingMode.Yearly;
                }

                switch (subscriptionChargingMode)
                {
                    // Custom mode repeats the customized-period date logic: build the end from
                    // ExtendDayCount when only a begin exists, take the span as dayCount, and step
                    // the begin back a day when the span is negative.
                    case SubscriptionChargingMode.Custom:
                        if (resourceBeginDate.HasValue && resourceEndDate == null && input.ExtendDayCount is not null)
                        {
                            resourceEndDate = resourceBeginDate.Value.AddDays((int)input.ExtendDayCount);
                            dayCount = input.ExtendDayCount!.Value;
                        }
                        if (resourceBeginDate.HasValue && resourceEndDate.HasValue)
                        {
                            TimeSpan? timeSpan = resourceEndDate - resourceBeginDate;
                            dayCount = timeSpan.Value.TotalDays;
                            if (dayCount < 0 || (resourceEndDate < resourceBeginDate))
                            {
                                resourceBeginDate = resourceBeginDate.Value.AddDays(-1);
                            }
                        }
                        if (resourceBeginDate.HasValue && resourceEndDate == null)
                        {
                            resourceEndDate = null;
                        }
                        break;
                    // Daily and weekly modes multiply the period type's integer value by
                    // DailyCount or WeeklyCount (1 when null) and add that many days to the begin.
                    // A null begin leaves the end null too.
                    case SubscriptionChargingMode.Daily:
                        dayCount = (int)input.PaymentPeriodType * (input.DailyCount ?? 1);
                        resourceEndDate = resourceBeginDate?.AddDays(dayCount);
                        break;
                    case SubscriptionChargingMode.Weekly:
                        dayCount = (int)input.PaymentPeriodType * (input.WeeklyCount ?? 1);
                        resourceEndDate = resourceBeginDate?.AddDays(dayCount);
                        break;
                    // Monthly mode counts calendar months (value / 30) through AddMonths, so
                    // dayCount is the real number of days: a value of 90 gives three months, which
                    // is 89 to 92 days depending on the start.
                    case SubscriptionChargingMode.Monthly:
                        int monthCount = (int)input.PaymentPeriodType / 30;
                        if (monthCount > 0 && (int)input.PaymentPeriodType > 7)
                        {
                            resourceEndDate = resourceBeginDate?.AddMonths(monthCount);
                            dayCount = (resourceEndDate - resourceBeginDate)?.TotalDays ?? 0;
                        }
                        else
                        {
                            // An integer value below 30, which is possible when monthly comes from
                            // the setting, gives monthCount 0; the value is then used as plain
                            // days.
                            dayCount = (int)input.PaymentPeriodType;
                            resourceEndDate = resourceBeginDate?.AddDays(dayCount);
                        }
                        break;
                    // Yearly mode adds value / 365 whole years, so leap years give 366 days for
                    // that year. A value under 365 gives zero years: the end equals the begin and
                    // dayCount is 0.
                    case SubscriptionChargingMode.Yearly:
                        int yearCount = (int)input.PaymentPeriodType / 365;
                        resourceEndDate = resourceBeginDate?.AddYears(yearCount);
                        dayCount = (resourceEndDate - resourceBeginDate)?.TotalDays ?? 0;
                        break;
                    // Periodic mode uses the current resource's PeriodicDayCount. When that is
                    // null or not positive, dayCount stays 0 and any end date taken from the input
                    // is left as it is.
                    case SubscriptionChargingMode.Periodic:
                        dayCount = 0;
                        if (resource.PeriodicDayCount is not null)
                        {
                            dayCount = resource.PeriodicDayCount.Value;
                        }
                        if (dayCount > 0)
                        {
                            resourceEndDate = resourceBeginDate?.AddDays(dayCount);
                        }
                        break;
                    // Any other mode treats the period type's integer value directly as the number
                    // of days.
                    default:
                        dayCount = (int)input.PaymentPeriodType;
                        resourceEndDate = resourceBeginDate?.AddDays(dayCount);
                        break;
                }
            }

            // The subscriber name used in the description is the surname followed by the given
            // name with no separator. GetAsync throws if the user does not exist.
            var appUser = await _appUserRepository.GetAsync(input.AppUserId);
            string userName = $"{appUser?.Surname}{appUser?.Name}";

            // Local dates become UTC. The exclusive end becomes an inclusive last second, so a
            // range ending at midnight of D+4 is stored as ending at D+3 23:59:59.
            var paymentResourceBeginDateUtc = resourceBeginDate?.ToUniversalTime();
            var paymentResourceEndDateUtc = resourceEndDate?.ToUniversalTime().AddSeconds(-1);
            // The negative (postponed) range begin is converted as given. Its end is pushed to the
            // last second of its day by adding a day and removing a second.
            var negativeResourceBeginDateUtc = input.NegativeResourceBeginDate?.ToUniversalTime();
            var negativeResourceEndDateUtc = input.NegativeResourceEndDate?.ToUniversalTime().AddDays(1).AddSeconds(-1);

            // The manager decides whether this tenant and user may place another payment yet. A
            // refusal stops creation before the session request is refreshed or the record is
            // inserted.
            if (!await _subscriptionPaymentManager.IsMinimumPaymentPlacementIntervalValidAsync(CurrentTenant.Id, input.AppUserId))
            {
                throw new UserFriendlyException(L["SubscriptionPaymentPlacementIntervalIsInvalid"], null, null, null, LogLevel.Warning);
            }

            // The pending payment request lives in session under SubscriptionPaymentInfo. It is
            // read, or created empty, given a PaymentGuid by GeneratePaymentGuidAsync, then
            // stamped with the subscription's tenant, the paying user and the gateway name.
            var processPaymentRequest = _session.Get<ProcessPaymentRequest>("SubscriptionPaymentInfo");
            if (processPaymentRequest == null)
            {
                processPaymentRequest = new();
            }
            await GeneratePaymentGuidAsync(processPaymentRequest);
            processPaymentRequest.TenantId = subscription.TenantId;
            processPaymentRequest.UserId = input.AppUserId;
            // The gateway enum's name is stored as the payment method system name;
            // ConfirmPaymentAsync later overwrites it with the name on the payment itself.
            processPaymentRequest.PaymentMethodSystemName = input.GatewayType.ToString();
            _session.Set("SubscriptionPaymentInfo", processPaymentRequest);

            // Mapping copies the input fields; the computed values below override whatever the
            // mapping set.
            var subscriptionPayment = ObjectMapper.Map<SubscriptionPaymentCreateDto, SubscriptionPayment>(input);

            subscriptionPayment.Number = number;
            subscriptionPayment.Description = GetPaymentDescription(input.ResourcePaymentType, input.PaymentPeriodType, userName!, targetResourceName, input.Description!, input.HourlyCount, input.DailyCount, input.WeeklyCount);
            subscriptionPayment.ResourceBeginDateUtc = paymentResourceBeginDateUtc;
            subscriptionPayment.ResourceEndDateUtc = paymentResourceEndDateUtc;
            subscriptionPayment.Amount = paymentAmount;
            // Discount is a fraction of the amount: 200 with Discount 0.1 gives ActualAmount 180,
            // and Discount 0 keeps the full amount.
            subscriptionPayment.ActualAmount = paymentAmount - paymentAmount * input.Discount;
            // Rounded away from zero, so 30.5 days stores 31 and -0.5 stores -1.
            subscriptionPayment.DayCount = (int)(Math.Round(dayCount, 0, MidpointRounding.AwayFromZero));
            // Any positive amount makes the payment refundable regardless of the input; zero or
            // negative amounts keep the input flag.
            subscriptionPayment.Refundable = input.Refundable;
            if (paymentAmount > 0)
            {
                subscriptionPayment.Refundable = true;
            }
            // A postponed range is stored only when both of its ends exist, and only if its length
            // in whole days matches the new range's. TimeSpan.Days truncates, so a range from D
            // 00:00 to D+9 23:59:59 counts as 9. CreateSubscriptionItemsAsync later pairs the two
            // ranges day by day, which depends on this match.
            if (negativeResourceBeginDateUtc is not null && negativeResourceEndDateUtc is not null)
            {
                if (paymentResourceBeginDateUtc is not null && paymentResourceEndDateUtc is not null &&
                    (new TimeSpan(paymentResourceEndDateUtc.Value.Ticks - paymentResourceBeginDateUtc.Value.Ticks).Days != new TimeSpan(negativeResourceEndDateUtc.Value.Ticks - negativeResourceBeginDateUtc.Value.Ticks).Days))
                {
                    throw new UserFriendlyException(L["PostponedDateDurationNotEqualsNewSubscriptionDateDuration"], null, null, null, LogLevel.Warning);
                }
                subscriptionPayment.NegativeResourceBeginDateUtc = negativeResourceBeginDateUtc;
                subscriptionPayment.NegativeResourceEndDateUtc = negativeResourceEndDateUtc;
            }
            // TenantId comes from the current tenant here, while the serial number and the session
            // request used the subscription's tenant.
            subscriptionPayment.TenantId = CurrentTenant.Id;

            // Saved at once, so the row and its Id exist before the DTO is built and returned.
            subscriptionPayment = await _subscriptionPaymentRepository.InsertAsync(subscriptionPayment, true);

            // The session request is cleared only after the unit of work completes, so a
            // transaction that fails leaves it in place for the next attempt.
            CurrentUnitOfWork!.OnCompleted(async () =>
            {
                _session.Set<ProcessPaymentRequest>("SubscriptionPaymentInfo", null);

                await Task.CompletedTask;
            });

            return ObjectMapper.Map<SubscriptionPayment, SubscriptionPaymentDto>(subscriptionPayment);
        }

        /// <summary>
        /// Runs the same id checks as creation, then maps the input onto the loaded entity.
        /// Amounts, dates and the day count are taken as sent, not recomputed. The update is saved
        /// with the unit of work rather than immediately.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionPayments.Edit)]
        public virtual async Task<SubscriptionPaymentDto> UpdateAsync(Guid id, SubscriptionPaymentUpdateDto input)
        {
            if (input.SubscriptionId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["Subscription"]], null, null, null, LogLevel.Warning);
            }

            if (input.AppUserId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["AppUser"]], null, null, null, LogLevel.Warning);
            }

            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            ObjectMapper.Map(input, subscriptionPayment);
            subscriptionPayment = await _subscriptionPaymentRepository.UpdateAsync(subscriptionPayment, false);
            return ObjectMapper.Map<SubscriptionPayment, SubscriptionPaymentDto>(subscriptionPayment);
        }

        /// <summary>
        /// Returns the store's active gateways. When RecurringPaymentsEnabled is given, only
        /// gateways whose recurring support equals it are kept; null returns them all.
        /// </summary>
        public virtual async Task<List<PaymentGatewayModel>> GetActiveGatewaysAsync(GetActiveGatewaysInput input)
        {
            var gateways = await _paymentGatewayStore.GetActiveGatewaysAsync();
            var finalGateways = gateways
                .WhereIf(input.RecurringPaymentsEnabled != null, x => x.SupportsRecurringPayments == input.RecurringPaymentsEnabled!.Value)
                .ToList();
            return finalGateways;
        }

        /// <summary>
        /// 确认付款
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<bool> ConfirmPaymentAsync(Guid id)
        {
            // Confirmation needs an in-progress payment whose item has type
            // SubscriptionPaymentOrder and a key equal to this record's Id. Without one nothing
            // changes and false is returned.
            var isSuccess = false;

            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            var payment = await _paymentRepository.FindPaymentInProgressByPaymentItem("SubscriptionPaymentOrder", subscriptionPayment.Id.ToString());
            if (payment != null)
            {
                // The session request is refreshed for the current tenant and user with the
                // payment's method name. GeneratePaymentGuidAsync keeps its PaymentGuid while it
                // is inside the regeneration interval.
                var processPaymentRequest = _session.Get<ProcessPaymentRequest>("SubscriptionPaymentInfo");
                if (processPaymentRequest == null)
                {
                    processPaymentRequest = new();
                }
                await GeneratePaymentGuidAsync(processPaymentRequest);
                processPaymentRequest.TenantId = CurrentTenant.Id;
                processPaymentRequest.UserId = CurrentUser.Id;
                processPaymentRequest.PaymentMethodSystemName = payment.PaymentMethod;
                _session.Set("SubscriptionPaymentInfo", processPaymentRequest);

                // The payment is completed and saved first. The subscription payment is then
                // marked paid and completed and saved; both saves happen at once.
                payment.CompletePayment(Clock.Now);
                await _paymentRepository.UpdateAsync(payment, true);

                subscriptionPayment.SetAsPaid();
                subscriptionPayment.PaidTime = Clock.Now;
                // The recorded amount follows what was actually paid, but keeps a refund's sign.
                // ActualAmount -150 with a payment of 150 stays -150, while -150 with a payment of
                // 120 becomes 120.
                if (subscriptionPayment.ActualAmount < 0 && Math.Abs(subscriptionPayment.ActualAmount) == payment.ActualPaymentAmount)
                {
                    subscriptionPayment.ActualAmount = -payment.ActualPaymentAmount;
                }
                else
                {
                    subscriptionPayment.ActualAmount = payment.ActualPaymentAmount;
                }
                // Links the record to the payment, so the list views can find the face-to-face
                // payment method through PaymentId.
                subscriptionPayment.PaymentId = payment.Id;
                subscriptionPayment.SetCompletionTime(Clock.Now);
                await _subscriptionPaymentRepository.UpdateAsync(subscriptionPayment, true);
                // The session request is dropped once the record reports completion; otherwise it
                // stays for another attempt.
                if (subscriptionPayment.IsCompleted())
                {
                    _session.Set<ProcessPaymentRequest>("SubscriptionPaymentInfo", null);
                }

                isSuccess = true;
            }

            // Subscription changes run in the same call, only after a successful confirmation.
            if (isSuccess)
            {
                await UpdateSubscriptionForPaymentAsync(id);
            }
            return isSuccess;
        }

        public async Task CancelPaymentAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            subscriptionPayment.SetAsCancelled();
        }

        /// <summary>
        /// Gathers notification details, then applies the payment to the subscription through the
        /// matching success handler. A distributed event is published for new, buy-now and extend
        /// payments; upgrades publish none. Any other ResourcePaymentType does nothing beyond the
        /// lookups.
        /// </summary>
        public async Task UpdateSubscriptionForPaymentAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            var subscriberId = subscriptionPayment.AppUserId;
            string subscriberFullName = string.Empty;
            string subscriberPhoneNumber = string.Empty;
            bool isOneTimeSubscription = false;
            bool isOneTimeOneDaySubscription = false;
            bool isSendSms = false;
            List<string> contactPeoplePhoneNumbers = new();
            string resourceName = string.Empty;
            string measureUnitName = string.Empty;

            var subscription = await _subscriptionRepository.GetAsync(subscriptionPayment.SubscriptionId);
            // Resource details come from the payment's own ResourceId. Without it, the resource
            // name and unit stay empty and both one-time flags stay false.
            if (subscriptionPayment.ResourceId is not null)
            {
                var resource = await _resourceRepository.GetAsync(subscriptionPayment.ResourceId.Value);
                resourceName = resource.DisplayName;
                isOneTimeSubscription = resource.IsOneTimeSubscription;
                // The measure unit name is carried in the events; a resource without a unit leaves
                // it empty.
                if (resource.MeasureUnitId != null)
                {
                    var unit = await _measureUnitRepository.GetAsync(resource.MeasureUnitId.Value);
                    measureUnitName = unit.Name;
                }
                // A priced one-time resource whose default day count is exactly 0 is flagged as a
                // one-day one-time subscription; a null default day count does not qualify.
                if ((resource.Price != null)
                    && resource.IsOneTimeSubscription
                    && resource.OneTimeSubscriptionDefaultDayCount != null
                    && resource.OneTimeSubscriptionDefaultDayCount == 0)
                {
                    isOneTimeOneDaySubscription = true;
                }
            }
            // The subscriber is looked up as a student by user id. When found, SMS sending follows
            // the student's active flag, and phone numbers of primary contact persons are
            // gathered, skipping empty ones. When not found, the name and phone stay empty and no
            // SMS is requested.
            var subscriber = await _studentsAppService.GetByUserAsync(subscriptionPayment.AppUserId);
            if (subscriber != null)
            {
                subscriberFullName = subscriber.FullName!;
                subscriberPhoneNumber = subscriber.PhoneNumber!;
                isSendSms = subscriber.IsActive;
                GetContactPersonsInput getContactPersonsInput = new()
                {
                    StudentId = subscriber.Id,
                    IsPrimary = true
                };
                var contactPersons = await _contactPersonAppService.GetListAsync(getContactPersonsInput);
                foreach (var contactPerson in contactPersons.Items)
                {
                    if (!string.IsNullOrEmpty(contactPerson.ContactPerson.PhoneNumber))
                    {
                        contactPeoplePhoneNumbers.Add(contactPerson.ContactPerson.PhoneNumber);
                    }
                }
            }
            // Subscriptions in their trial period never request SMS, whatever the student's state.
            if (subscription.IsInTrialPeriod)
            {
                isSendSms = false;
            }
            switch (subscriptionPayment.ResourcePaymentType)
            {
                // Each handler runs before its event is published. A handler exception, such as a
                // record not in the Succeeded state, therefore also stops the event.
                case ResourcePaymentType.New:
                    await NewSubscriptionSucceedAsync(id);
                    await _distributedEventBus.PublishAsync(new SubscriptionCreatedEto
                    {
                        TenantId = subscriptionPayment.TenantId,
                        SubscriptionId = subscriptionPayment.SubscriptionId,
                        ResourceId = subscription.ResourceId,
                        SubscriptionType = subscription.SubscriptionType,
                        SubscriberId = subscriberId,
                        SubscriberFullName = subscriberFullName,
                        SubscriberPhoneNumber = subscriberPhoneNumber,
                        ContactPeoplePhoneNumbers = contactPeoplePhoneNumbers,
                        ResourceName = resourceName,
                        BeginDate = subscriptionPayment.ResourceBeginDateUtc?.ToLocalTime(),
                        EndDate = subscriptionPayment.ResourceEndDateUtc?.ToLocalTime(),
                        Count = subscription.Count,
                        RemainingCount = subscription.RemainingCount,
                        MeasureUnitName = measureUnitName,
                        CostAmount = subscriptionPayment.ActualAmount,
                        PaidTime = subscriptionPayment.PaidTime,
                        CreatorUserId = subscriptionPayment.CreatorId,
                        IsOneTimeSubscription = isOneTimeSubscription,
                        IsOneTimeOneDaySubscription = isOneTimeOneDaySubscription,
                        IsSendSms = isSendSms
                    });
                    break;
                case ResourcePaymentType.BuyNow:
                    await BuyNowSucceedAsync(id);
                    await _distributedEventBus.PublishAsync(new SubscriptionCreatedEto
                    {
                        TenantId = subscriptionPayment.TenantId,
                        SubscriptionId = subscriptionPayment.SubscriptionId,
                        ResourceId = subscription.ResourceId,
                        SubscriptionType = subscription.SubscriptionType,
                        SubscriberId = subscriberId,
                        SubscriberFullName = subscriberFullName,
                        SubscriberPhoneNumber = subscriberPhoneNumber,
                        ContactPeoplePhoneNumbers = contactPeoplePhoneNumbers,
                        ResourceName = resourceName,
                        BeginDate = subscriptionPayment.ResourceBeginDateUtc?.ToLocalTime(),
                        EndDate = subscriptionPayment.ResourceEndDateUtc?.ToLocalTime(),
                        Count = subscription.Count,
                        RemainingCount = subscription.RemainingCount,
                        MeasureUnitName = measureUnitName,
                        CostAmount = subscriptionPayment.ActualAmount,
                        PaidTime = subscriptionPayment.PaidTime,
                        CreatorUserId = subscriptionPayment.CreatorId,
                        IsOneTimeSubscription = isOneTimeSubscription,
                        IsOneTimeOneDaySubscription = isOneTimeOneDaySubscription,
                        IsSendSms = isSendSms
                    });
                    break;
                case ResourcePaymentType.Upgrade:
                    await UpgradeSucceedAsync(id);
                    break;
                case ResourcePaymentType.Extend:
                    await ExtendSucceedAsync(id);
                    // Extension events also carry AddedCount, the number of units this payment
                    // bought, and leave out the one-time flags.
                    await _distributedEventBus.PublishAsync(new SubscriptionExtendedEto
                    {
                        TenantId = subscriptionPayment.TenantId,
                        SubscriptionId = subscriptionPayment.SubscriptionId,
                        ResourceId = subscription.ResourceId,
                        SubscriptionType = subscription.SubscriptionType,
                        SubscriberId = subscriberId,
                        SubscriberFullName = subscriberFullName,
                        SubscriberPhoneNumber = subscriberPhoneNumber,
                        ContactPeoplePhoneNumbers = contactPeoplePhoneNumbers,
                        ResourceName = resourceName,
                        BeginDate = subscriptionPayment.ResourceBeginDateUtc?.ToLocalTime(),
                        EndDate = subscriptionPayment.ResourceEndDateUtc?.ToLocalTime(),
                        Count = subscription.Count,
                        RemainingCount = subscription.RemainingCount,
                        AddedCount = subscriptionPayment.SubscriptionCount,
                        MeasureUnitName = measureUnitName,
                        CostAmount = subscriptionPayment.ActualAmount,
                        PaidTime = subscriptionPayment.PaidTime,
                        CreatorUserId = subscriptionPayment.CreatorId,
                        IsSendSms = isSendSms
                    });
                    break;
            }
        }

        /// <summary>
        /// Applies a paid buy-now payment. It refuses a record not in the Succeeded state, marks it
        /// completed, and updates the subscription with the payment's begin and end dates, day
        /// count and unit count. It then saves the record and generates subscription items. It
        /// passes false rather than null as the fourth UpdateSubscriptionAsync argument.
        /// </summary>
        public async Task BuyNowSucceedAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            if (subscriptionPayment.PaymentState != SubscriptionPaymentStatus.Succeeded)
            {
                throw new ApplicationException("Your subscriptionPayment is not completed !");
            }

            subscriptionPayment.SetAsCompleted();

            Resource? targetResource = new();
            if (subscriptionPayment.ResourceId != null)
            {
                targetResource = await _resourceRepository.GetAsync(subscriptionPayment.ResourceId.Value);
            }

            await _subscriptionManager.UpdateSubscriptionAsync(subscriptionPayment.TenantId, subscriptionPayment.SubscriptionId, true, false,
                subscriptionPayment.PaymentPeriodType, subscriptionPayment.ResourceId ?? Guid.Empty, ResourcePaymentType.BuyNow,
                subscriptionPayment.ResourceBeginDateUtc, subscriptionPayment.ResourceEndDateUtc, CurrentUser.Id,
                subscriptionPayment.DayCount ?? 0,
                subscriptionPayment.SubscriptionCount ?? 0);

            // The record is saved after the subscription update and before item generation, which
            // reads the payment again by id.
            await _subscriptionPaymentRepository.UpdateAsync(subscriptionPayment, true);

            await CreateSubscriptionItemsAsync(subscriptionPayment.SubscriptionId, subscriptionPayment.Id);
        }

        /// <summary>
        /// Same sequence as the buy-now handler, using ResourcePaymentType.New and null as the
        /// fourth UpdateSubscriptionAsync argument; both range dates are passed.
        /// </summary>
        public async Task NewSubscriptionSucceedAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            if (subscriptionPayment.PaymentState != SubscriptionPaymentStatus.Succeeded)
            {
                throw new ApplicationException("Your payment is not completed !");
            }

            subscriptionPayment.SetAsCompleted();

            Resource? targetResource = new();
            if (subscriptionPayment.ResourceId != null)
            {
                targetResource = await _resourceRepository.GetAsync(subscriptionPayment.ResourceId.Value);
            }

            await _subscriptionManager.UpdateSubscriptionAsync(subscriptionPayment.TenantId, subscriptionPayment.SubscriptionId, true, null,
                subscriptionPayment.PaymentPeriodType, subscriptionPayment.ResourceId ?? Guid.Empty, ResourcePaymentType.New,
                subscriptionPayment.ResourceBeginDateUtc, subscriptionPayment.ResourceEndDateUtc, CurrentUser.Id,
                subscriptionPayment.DayCount ?? 0,
                subscriptionPayment.SubscriptionCount ?? 0);

            await _subscriptionPaymentRepository.UpdateAsync(subscriptionPayment, true);

            await CreateSubscriptionItemsAsync(subscriptionPayment.SubscriptionId, subscriptionPayment.Id);
        }

        /// <summary>
        /// Upgrade handler: same sequence, but only the end date reaches UpdateSubscriptionAsync;
        /// the begin date argument is null.
        /// </summary>
        public async Task UpgradeSucceedAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            if (subscriptionPayment.PaymentState != SubscriptionPaymentStatus.Succeeded)
            {
                throw new ApplicationException("Your payment is not completed !");
            }

            subscriptionPayment.SetAsCompleted();

            Resource? targetResource = new();
            if (subscriptionPayment.ResourceId != null)
            {
                targetResource = await _resourceRepository.GetAsync(subscriptionPayment.ResourceId.Value);
            }

            await _subscriptionManager.UpdateSubscriptionAsync(subscriptionPayment.TenantId, subscriptionPayment.SubscriptionId, true, null,
                subscriptionPayment.PaymentPeriodType, subscriptionPayment.ResourceId ?? Guid.Empty, ResourcePaymentType.Upgrade,
                null, subscriptionPayment.ResourceEndDateUtc, CurrentUser.Id,
                subscriptionPayment.DayCount ?? 0,
                subscriptionPayment.SubscriptionCount ?? 0);

            await _subscriptionPaymentRepository.UpdateAsync(subscriptionPayment, true);

            await CreateSubscriptionItemsAsync(subscriptionPayment.SubscriptionId, subscriptionPayment.Id);
        }

        /// <summary>
        /// Extend handler: like the upgrade handler, it passes a null begin and the payment's end
        /// date, here with ResourcePaymentType.Extend.
        /// </summary>
        public async Task ExtendSucceedAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            if (subscriptionPayment.PaymentState != SubscriptionPaymentStatus.Succeeded)
            {
                throw new ApplicationException("Your payment is not completed !");
            }

            subscriptionPayment.SetAsCompleted();

            Resource? targetResource = new();
            if (subscriptionPayment.ResourceId != null)
            {
                targetResource = await _resourceRepository.GetAsync(subscriptionPayment.ResourceId.Value);
            }

            await _subscriptionManager.UpdateSubscriptionAsync(subscriptionPayment.TenantId, subscriptionPayment.SubscriptionId, true, null,
                subscriptionPayment.PaymentPeriodType, subscriptionPayment.ResourceId ?? Guid.Empty, ResourcePaymentType.Extend,
                null, subscriptionPayment.ResourceEndDateUtc, CurrentUser.Id,
                subscriptionPayment.DayCount ?? 0,
                subscriptionPayment.SubscriptionCount ?? 0);

            await _subscriptionPaymentRepository.UpdateAsync(subscriptionPayment, true);

            await CreateSubscriptionItemsAsync(subscriptionPayment.SubscriptionId, subscriptionPayment.Id);
        }

        /// <summary>
        /// Marks the record failed and saves at once; the subscription and its items are not
        /// touched.
        /// </summary>
        public async Task PaymentFailedAsync(Guid id)
        {
            var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(id);
            subscriptionPayment.SetAsFailed();
            await _subscriptionPaymentRepository.UpdateAsync(subscriptionPayment, true);
        }

        #region 导出Excel
        /// <summary>
        /// Open to anonymous callers so that a plain link can download the file. Access depends
        /// instead on a token from GetDownloadTokenAsync that is still cached and equals the
        /// supplied value.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionPaymentExcelDownloadDto input)
        {
            var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            // Same filters as GetListAsync, except that subscription, resource, user and sorting
            // are passed as null. int.MaxValue with skip 0 returns every matching row.
            var items = await _subscriptionPaymentRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Number, input.Description, input.GatewayType, input.PaymentState, input.PaymentPeriodType, input.AmountMin, input.AmountMax, input.ResourceBeginDateUtcMin, input.ResourceBeginDateUtcMax, input.ResourceEndDateUtcMin, input.ResourceEndDateUtcMax, input.HourCountMin, input.HourCountMax, input.DayCountMin, input.DayCountMax, input.TransactionNumber, input.BillNumber, input.IsRecurring, input.PaymentId, input.PaidTimeMin, input.PaidTimeMax, input.CompletionTimeMin, input.CompletionTimeMax, input.CanceledTimeMin, input.CanceledTimeMax, input.CancellationReason, input.Currency, input.DiscountMin, input.DiscountMax, input.ActualAmountMin, input.ActualAmountMax, input.RefundAmountMin, input.RefundAmountMax, input.CustomerRemark, input.StaffRemark, input.ResourcePaymentType, input.HourlyCountMin, input.HourlyCountMax, input.DailyCountMin, input.DailyCountMax, input.WeeklyCountMin, input.WeeklyCountMax, input.MonthlyCountMin, input.MonthlyCountMax, input.YearlyCountMin, input.YearlyCountMax, input.Refundable, input.RefundableReason, input.NegativeResourceBeginDateUtcMin, input.NegativeResourceBeginDateUtcMax, input.NegativeResourceEndDateUtcMin, input.NegativeResourceEndDateUtcMax, input.SubscriptionCountMin, input.SubscriptionCountMax, null, null, null, null, int.MaxValue, 0);
            var memoryStream = new MemoryStream();
            // MiniExcel writes one row per payment from the anonymous object, using property names
            // as headers. Dates are the stored UTC values. The last three columns are display
            // names, empty when the navigation is null.
            await memoryStream.SaveAsAsync(items.Select(item => new
            {
                Number = item.SubscriptionPayment.Number,
                Description = item.SubscriptionPayment.Description,
                GatewayType = item.SubscriptionPayment.GatewayType,
                PaymentState = item.SubscriptionPayment.PaymentState,
                PaymentPeriodType = item.SubscriptionPayment.PaymentPeriodType,
                Amount = item.SubscriptionPayment.Amount,
                ResourceBeginDateUtc = item.SubscriptionPayment.ResourceBeginDateUtc,
                ResourceEndDateUtc = item.SubscriptionPayment.ResourceEndDateUtc,
                HourCount = item.SubscriptionPayment.HourCount,
                DayCount = item.SubscriptionPayment.DayCount,
                TransactionNumber = item.SubscriptionPayment.TransactionNumber,
                BillNumber = item.SubscriptionPayment.BillNumber,
                IsRecurring = item.SubscriptionPayment.IsRecurring,
                PaymentId = item.SubscriptionPayment.PaymentId,
                PaidTime = item.SubscriptionPayment.PaidTime,
                CompletionTime = item.SubscriptionPayment.CompletionTime,
                CanceledTime = item.SubscriptionPayment.CanceledTime,
                CancellationReason = item.SubscriptionPayment.CancellationReason,
                Currency = item.SubscriptionPayment.Currency,
                Discount = item.SubscriptionPayment.Discount,
                ActualAmount = item.SubscriptionPayment.ActualAmount,
                RefundAmount = item.SubscriptionPayment.RefundAmount,
                CustomerRemark = item.SubscriptionPayment.CustomerRemark,
                StaffRemark = item.SubscriptionPayment.StaffRemark,
                ResourcePaymentType = item.SubscriptionPayment.ResourcePaymentType,
                HourlyCount = item.SubscriptionPayment.HourlyCount,
                DailyCount = item.SubscriptionPayment.DailyCount,
                WeeklyCount = item.SubscriptionPayment.WeeklyCount,
                MonthlyCount = item.SubscriptionPayment.MonthlyCount,
                YearlyCount = item.SubscriptionPayment.YearlyCount,
                Refundable = item.SubscriptionPayment.Refundable,
                RefundableReason = item.SubscriptionPayment.RefundableReason,
                NegativeResourceBeginDateUtc = item.SubscriptionPayment.NegativeResourceBeginDateUtc,
                NegativeResourceEndDateUtc = item.SubscriptionPayment.NegativeResourceEndDateUtc,
                SubscriptionCount = item.SubscriptionPayment.SubscriptionCount,
                Subscription = item.Subscription?.DisplayName,
                Resource = item.Resource?.DisplayName,
                AppUser = item.AppUser?.UserName
            }), excelType: ExcelType.XLSX);
            // Rewinds the stream so the returned content is read from the first byte.
            memoryStream.Seek(0, SeekOrigin.Begin);
            return new RemoteStreamContent(memoryStream, "SubscriptionPayments.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        /// <summary>
        /// Issues a random token of 32 hex digits, cached for 30 seconds from now. The export does
        /// not remove it, so the same token works repeatedly until it expires.
        /// </summary>
        public async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            var token = Guid.NewGuid().ToString("N");
            await _excelDownloadTokenCache.SetAsync(
                token,
                new SubscriptionPaymentExcelDownloadTokenCacheItem { Token = token },
                new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
                });

            return new DownloadTokenResultDto
            {
                Token = token
            };
        }
        #endregion 导出Excel

        #region [private methods]
        /// <summary>
        /// Prices a non-customized purchase. Except for upgrades, it uses the target resource's
        /// price for the period type. For Test, DailyPrice and WeeklyPrice that price is multiplied
        /// by the hour, day or week count when one is given: a weekly price of 300 with WeeklyCount
        /// 2 gives 600. Without the count, the single-period price is returned.
        /// </summary>
        private async Task<decimal> CalculatePaymentAmountAsync(Resource targetResource, Subscription? subscription, SubscriptionPaymentCreateDto input)
        {
            if (input.ResourcePaymentType != ResourcePaymentType.Upgrade)
            {
                if (input.PaymentPeriodType == PaymentPeriodType.Test)
                {
                    if (input.HourlyCount.HasValue)
                    {
                        var hourlyAmount = targetResource.GetPaymentAmount(input.PaymentPeriodType);
                        return hourlyAmount * (decimal)input.HourlyCount.Value;
                    }
                }

                if (input.PaymentPeriodType == PaymentPeriodType.DailyPrice)
                {
                    if (input.DailyCount.HasValue)
                    {
                        return (targetResource.GetPaymentAmount(input.PaymentPeriodType)) * (decimal)(input.DailyCount.Value);
                    }
                }

                if (input.PaymentPeriodType == PaymentPeriodType.WeeklyPrice)
                {
                    if (input.WeeklyCount.HasValue)
                    {
                        return (targetResource.GetPaymentAmount(input.PaymentPeriodType)) * (decimal)(input.WeeklyCount.Value);
                    }
                }

                return targetResource.GetPaymentAmount(input.PaymentPeriodType);
            }

            // Upgrades need the subscription to point at a resource already; otherwise a localized
            // error is raised.
            if (subscription!.ResourceId == default)
            {
                throw new UserFriendlyException(L["CanNotUpgradeSubscriptionSinceSubscriptionHasNoResourceAssigned"], null, null, null, LogLevel.Warning);
            }

            // With no remaining days, the target's full period price is charged. Otherwise the
            // manager prices the upgrade from the old resource, the target and the remaining day
            // count.
            var remainingDaysCount = subscription.CalculateRemainingDayCount();
            if (remainingDaysCount <= 0)
            {
                return targetResource.GetPaymentAmount(input.PaymentPeriodType);
            }

            var oldResource = await _resourceRepository.GetAsync(subscription.ResourceId);
            return await _subscriptionManager.GetUpgradePriceAsync(oldResource, targetResource, remainingDaysCount);
        }

        /// <summary>
        /// Gives the request a PaymentGuid, reusing the one stored in session while it is young.
        /// With RegeneratePaymentGuidInterval 60, a guid created at T is reused by a call at T+45
        /// and replaced by a call at T+75. An interval of 0 or less, or no stored request, skips
        /// the age check, so a non-empty guid already on the request is kept.
        /// </summary>
        private async Task GeneratePaymentGuidAsync(ProcessPaymentRequest? processPaymentRequest)
        {
            if (processPaymentRequest == null)
            {
                return;
            }

            var previousPaymentRequest = _session.Get<ProcessPaymentRequest>("SubscriptionPaymentInfo");

            //每隔多少秒请求重新生产了PaymentGuid
            var regeneratePaymentGuidInterval = await _settingProvider.GetAsync<int>("EC.Subscription.RegeneratePaymentGuidInterval");
            if (regeneratePaymentGuidInterval > 0 && previousPaymentRequest is not null)
            {
                if (previousPaymentRequest.PaymentGuidGeneratedOnUtc.HasValue)
                {
                    if ((DateTime.UtcNow - previousPaymentRequest.PaymentGuidGeneratedOnUtc.Value).TotalSeconds < regeneratePaymentGuidInterval)
                    {
                        processPaymentRequest.PaymentGuid = previousPaymentRequest.PaymentGuid;
                        processPaymentRequest.PaymentGuidGeneratedOnUtc = previousPaymentRequest.PaymentGuidGeneratedOnUtc;
                    }
                    else
                    {
                        // Clearing the guid makes the block below issue a fresh guid and
                        // timestamp.
                        processPaymentRequest.PaymentGuid = Guid.Empty;
                    }
                }
            }

            // Both the guid and its UTC timestamp are set together, so the next call can measure
            // the guid's age.
            if (processPaymentRequest.PaymentGuid == Guid.Empty)
            {
                processPaymentRequest.PaymentGuid = Guid.NewGuid();
                processPaymentRequest.PaymentGuidGeneratedOnUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Builds the record's description from a localized text keyed by the payment type name
        /// (for example New_Resource_Description), filled with the user name and the resource name.
        /// </summary>
        private string GetPaymentDescription(ResourcePaymentType resourcePaymentType, PaymentPeriodType paymentPeriodType, string userName, string targetResourceName, string note, double? hourlyCount, double? dailyCount, double? weeklyCount)
        {
            var description = L[$"{resourcePaymentType.ToString()}_Resource_Description", userName, targetResourceName].Value;
            if (!string.IsNullOrWhiteSpace(note))
            {
                // A non-blank note is appended in square brackets after the localized text.
                description += $"[{note}]";
            }
            // New, buy-now and extend payments get the period in parentheses. Test, DailyPrice and
            // WeeklyPrice show the count followed by the localized period name, such as "(3" plus
            // the daily name, and get nothing when the count is missing. Other period types show
            // only the localized period name. Upgrades get no suffix.
            if (resourcePaymentType == ResourcePaymentType.New
                || resourcePaymentType == ResourcePaymentType.BuyNow
                || resourcePaymentType == ResourcePaymentType.Extend)
            {
                if (paymentPeriodType == PaymentPeriodType.Test)
                {
                    if (hourlyCount.HasValue)
                    {
                        description += $"({hourlyCount.Value}{L[$"Enum:PaymentPeriodType.{((int)paymentPeriodType).ToString()}"]})";
                    }
                }
                else if (paymentPeriodType == PaymentPeriodType.DailyPrice)
                {
                    if (dailyCount.HasValue)
                    {
                        description += $"({dailyCount.Value}{L[$"Enum:PaymentPeriodType.{((int)paymentPeriodType).ToString()}"]})";
                    }
                }
                else if (paymentPeriodType == PaymentPeriodType.WeeklyPrice)
                {
                    if (weeklyCount.HasValue)
                    {
                        description += $"({weeklyCount.Value}{L[$"Enum:PaymentPeriodType.{((int)paymentPeriodType).ToString()}"]})";
                    }
                }
                else
                {
                    description += $"({L[$"Enum:PaymentPeriodType.{((int)paymentPeriodType).ToString()}"]})";
                }
            }

            return description;
        }
        /// <summary>
        /// Creates the per-day or per-use items for a completed payment and reconciles them with
        /// the subscription's existing items. Time subscriptions get one item per day of the
        /// payment range, matched to existing items by exact StartTime and EndTime. Count cards get
        /// numbered items that are always inserted. Everything collected is written in at most one
        /// insert batch and one update batch at the end, and empty ids make the method do nothing.
        /// </summary>
        private async Task CreateSubscriptionItemsAsync(Guid subscriptionId, Guid subscriptionPaymentId)
        {
            // The four lists hold, in order: the generated items, the generated items with no
            // existing match, the existing items changed in place, and the generated items that do
            // match an existing item.
            List<SubscriptionItem> subscriptionItems = new();
            List<SubscriptionItem> insertingSubscriptionItems = new();
            List<SubscriptionItem> updatingSubscriptionItems = new();
            List<SubscriptionItem> intersectSubscriptionItems = new();
            if (subscriptionId != Guid.Empty && subscriptionPaymentId != Guid.Empty)
            {
                // All of the subscription's existing items are loaded, whatever payment created
                // them, because matching and repricing span the whole subscription.
                var existingSubscriptionItems = await (await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.SubscriptionId == subscriptionId).ToDynamicListAsync<SubscriptionItem>();
                var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(subscriptionPaymentId);
                var subscription = await _subscriptionRepository.GetAsync(subscriptionId);
                var resource = await _resourceRepository.GetAsync(subscription.ResourceId);
                // originalPrice is the current resource's list daily price. price is the effective
                // daily price the payment manager derives from what the subscription has paid,
                // with no date bounds. Both go onto new items and onto reconciled existing ones.
                var originalPrice = resource.DailyPrice;
                var subscriptionCurrentCumulativePaymentAmountResult = await _subscriptionPaymentManager.GetSubscriptionCurrentCumulativePaymentAmountAsync(CurrentTenant.Id, subscription.Id, null, null);
                var price = subscriptionCurrentCumulativePaymentAmountResult.ResourceDailyPrice;
                // Time subscriptions need both range ends. Four cases follow, by the sign of
                // ActualAmount and the direction of the range: paid forward, free forward, free
                // reversed (postponement) and negative reversed (refund). A forward range with a
                // negative amount, a reversed range with a positive amount, or equal ends produce
                // nothing.
                if (subscription.SubscriptionType == SubscriptionType.Subscription)
                {
                    if (subscriptionPayment != null && subscriptionPayment.ResourceBeginDateUtc != null && subscriptionPayment.ResourceEndDateUtc != null)
                    {
                        if (subscriptionPayment.ActualAmount > 0)
                        {
                            if (subscriptionPayment.ResourceEndDateUtc > subscriptionPayment.ResourceBeginDateUtc)
                            {
                                // Creates one item per day from begin up to and including the end,
                                // each spanning its start to one second before the next day. Begin
                                // D 00:00 and end D+2 23:59:59 give items at D, D+1 and D+2, since
                                // D+3 is past the end. Times are UTC; the item name uses the local
                                // date.
                                var itemDateTime = subscriptionPayment.ResourceBeginDateUtc.Value;
                                while (itemDateTime.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) <= 0)
                                {
                                    var subscriptionItem = new SubscriptionItem(
                                        GuidGenerator.Create(),
                                        subscription.Id, subscriptionPayment.Id, resource.Id,
                                        resource.ResourceCategoryId, resource.ResourceTypeId, subscription.AppUserId,
                                        SubscriptionItemStatus.Initialized,
                                        SubscriptionConsumingMode.ByTime, 0L, true, true, true, true, true, subscriptionPayment.Refundable,
                                        SubscriptionItemType.Normal,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}",
                                        itemDateTime,
                                        null,
                                        itemDateTime,
                                        itemDateTime.AddDays(1).AddSeconds(-1),
                                        remark1: null, remark2: null, remark3: null, originalPrice, price,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}", null, null, null, null, itemDateTime, null, price, price, null, null, itemDateTime
                                    );
                                    subscriptionItems.Add(subscriptionItem);
                                    itemDateTime = itemDateTime.AddDays(1);
                                }

                                foreach (var subscriptionItem in subscriptionItems)
                                {
                                    // Only exact StartTime and EndTime equality counts as a match,
                                    // so an item shifted by even one second is treated as new.
                                    if (existingSubscriptionItems.Any(x => x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime))
                                    {
                                        intersectSubscriptionItems.Add(subscriptionItem);
                                    }
                                    else
                                    {
                                        insertingSubscriptionItems.Add(subscriptionItem);
                                    }
                                }
                                // Existing items on a matched day are taken over by this payment:
                                // they are repriced, given the price as their amount, reset to
                                // Initialized and cleared of consumption.
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (intersectSubscriptionItems.Any(x => x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime))
                                    {
                                        existingSubscriptionItem.SubscriptionPaymentId = subscriptionPaymentId;
                                        existingSubscriptionItem.OriginalPrice = originalPrice;
                                        existingSubscriptionItem.Price = price;
                                        existingSubscriptionItem.Amount = price;
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Initialized;
                                        existingSubscriptionItem.ConsumedDateTime = null;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                    else
                                    {
                                        // Unmatched existing items are repriced only when the
                                        // price changed, and a null or zero amount is left as is.
                                        // For used items, the consumed amount follows the new
                                        // amount, or the price for items that have a
                                        // NegativeBelongDate.
                                        if (price != existingSubscriptionItem.Price)
                                        {
                                            existingSubscriptionItem.Price = price;
                                            if (existingSubscriptionItem.Amount != null && existingSubscriptionItem.Amount != decimal.Zero)
                                            {
                                                existingSubscriptionItem.Amount = price;
                                            }
                                            if (existingSubscriptionItem.State == SubscriptionItemStatus.Used)
                                            {
                                                if (existingSubscriptionItem.ConsumedDateTime != null)
                                                {
                                                    existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Amount;
                                                    if (existingSubscriptionItem.NegativeBelongDate != null)
                                                    {
                                                        existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Price;
                                                    }
                                                }
                                            }
                                            updatingSubscriptionItems.Add(existingSubscriptionItem);
                                        }
                                    }
                                    // An existing item still Initialized and unconsumed whose end
                                    // has already passed is closed out as Used at its end time.
                                    // Its consumed amount is set as above, and it becomes
                                    // non-refundable.
                                    if (existingSubscriptionItem.State == SubscriptionItemStatus.Initialized
                                        && existingSubscriptionItem.ConsumedDateTime == null
                                        && existingSubscriptionItem.EndTime != null && existingSubscriptionItem.EndTime.Value < Clock.Now.ToUniversalTime())
                                    {
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Used;
                                        existingSubscriptionItem.ConsumedDateTime = existingSubscriptionItem.EndTime;
                                        existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Amount;
                                        if (existingSubscriptionItem.NegativeBelongDate != null)
                                        {
                                            existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Price;
                                        }
                                        existingSubscriptionItem.Refundable = false;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                                // An existing item whose BelongDate equals a generated item's
                                // NegativeBelongDate is abolished, and its amounts and consumption
                                // are cleared.
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (subscriptionItems.Any(x => x.NegativeBelongDate == existingSubscriptionItem.BelongDate))
                                    {
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Abolish;
                                        existingSubscriptionItem.Amount = null;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        existingSubscriptionItem.ConsumedDateTime = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                            }
                        }
                        // Free forward range: the same daily items as the paid case, but each is
                        // built with a zero amount. Matched existing items are reset with amount
                        // zero instead of the price.
                        if (subscriptionPayment.ActualAmount == 0)
                        {
                            if (subscriptionPayment.ResourceEndDateUtc > subscriptionPayment.ResourceBeginDateUtc)
                            {
                                var itemDateTime = subscriptionPayment.ResourceBeginDateUtc.Value;
                                while (itemDateTime.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) <= 0)
                                {
                                    var subscriptionItem = new SubscriptionItem(
                                        GuidGenerator.Create(),
                                        subscription.Id, subscriptionPayment.Id, resource.Id,
                                        resource.ResourceCategoryId, resource.ResourceTypeId, subscription.AppUserId,
                                        SubscriptionItemStatus.Initialized,
                                        SubscriptionConsumingMode.ByTime, 0L, true, true, true, true, true, subscriptionPayment.Refundable,
                                        SubscriptionItemType.Normal,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}",
                                        itemDateTime,
                                        null,
                                        itemDateTime,
                                        itemDateTime.AddDays(1).AddSeconds(-1),
                                        remark1: null, remark2: null, remark3: null, originalPrice, price,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}", null, null, null, null, itemDateTime, null, price, 0, null, null, itemDateTime
                                    );
                                    subscriptionItems.Add(subscriptionItem);
                                    itemDateTime = itemDateTime.AddDays(1);
                                }

                                // Pairs the postponed range with the new items day by day: the
                                // n-th generated item gets NegativeBelongDate = negative begin + n
                                // days. New days D+10 to D+14 with negative D to D+4 tag D+10 with
                                // D, D+11 with D+1, and so on. The negative range must not have
                                // more days than items generated; CreateAsync requires equal
                                // whole-day lengths.
                                if (subscriptionPayment.NegativeResourceBeginDateUtc != null && subscriptionPayment.NegativeResourceEndDateUtc != null)
                                {
                                    int itemIndex = 0;
                                    for (var durationItemDateTime = subscriptionPayment.NegativeResourceBeginDateUtc.Value; durationItemDateTime.CompareTo(subscriptionPayment.NegativeResourceEndDateUtc.Value) <= 0; durationItemDateTime = durationItemDateTime.AddDays(1))
                                    {
                                        subscriptionItems[itemIndex].NegativeBelongDate = durationItemDateTime;
                                        itemIndex++;
                                    }
                                }
                                foreach (var subscriptionItem in subscriptionItems)
                                {
                                    if (existingSubscriptionItems.Any(x => x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime))
                                    {
                                        intersectSubscriptionItems.Add(subscriptionItem);
                                    }
                                    else
                                    {
                                        insertingSubscriptionItems.Add(subscriptionItem);
                                    }
                                }
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (intersectSubscriptionItems.Any(x => x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime))
                                    {
                                        existingSubscriptionItem.SubscriptionPaymentId = subscriptionPaymentId;
                                        existingSubscriptionItem.OriginalPrice = originalPrice;
                                        existingSubscriptionItem.Price = price;
                                        existingSubscriptionItem.Amount = decimal.Zero;
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Initialized;
                                        existingSubscriptionItem.ConsumedDateTime = null;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                    else
                                    {
                                        if (price != existingSubscriptionItem.Price)
                                        {
                                            existingSubscriptionItem.Price = price;
                                            if (existingSubscriptionItem.Amount != null && existingSubscriptionItem.Amount != decimal.Zero)
                                            {
                                                existingSubscriptionItem.Amount = price;
                                            }
                                            if (existingSubscriptionItem.State == SubscriptionItemStatus.Used)
                                            {
                                                if (existingSubscriptionItem.ConsumedDateTime != null)
                                                {
                                                    existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Amount;
                                                    if (existingSubscriptionItem.NegativeBelongDate != null)
                                                    {
                                                        existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Price;
                                                    }
                                                }
                                            }
                                            updatingSubscriptionItems.Add(existingSubscriptionItem);
                                        }
                                    }
                                    if (existingSubscriptionItem.State == SubscriptionItemStatus.Initialized
                                        && existingSubscriptionItem.ConsumedDateTime == null
                                        && existingSubscriptionItem.EndTime != null && existingSubscriptionItem.EndTime.Value < Clock.Now.ToUniversalTime())
                                    {
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Used;
                                        existingSubscriptionItem.ConsumedDateTime = existingSubscriptionItem.EndTime;
                                        existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Amount;
                                        if (existingSubscriptionItem.NegativeBelongDate != null)
                                        {
                                            existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Price;
                                        }
                                        existingSubscriptionItem.Refundable = false;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                                // Existing items on the paired negative dates are abolished,
                                // leaving the newly generated days in their place.
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (subscriptionItems.Any(x => x.NegativeBelongDate == existingSubscriptionItem.BelongDate))
                                    {
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Abolish;
                                        existingSubscriptionItem.Amount = null;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        existingSubscriptionItem.ConsumedDateTime = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                            }
                        }
                        // Free reversed range (end before begin): items are generated walking
                        // backwards from begin down to end, so the list is in descending date
                        // order.
                        if (subscriptionPayment.ActualAmount == 0)
                        {
                            if (subscriptionPayment.ResourceEndDateUtc < subscriptionPayment.ResourceBeginDateUtc)
                            {
                                var itemDateTime = subscriptionPayment.ResourceBeginDateUtc.Value;
                                while (itemDateTime.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) >= 0)
                                {
                                    var subscriptionItem = new SubscriptionItem(
                                        GuidGenerator.Create(),
                                        subscription.Id, subscriptionPayment.Id, resource.Id,
                                        resource.ResourceCategoryId, resource.ResourceTypeId, subscription.AppUserId,
                                        SubscriptionItemStatus.Initialized,
                                        SubscriptionConsumingMode.ByTime, 0L, true, true, true, true, true, subscriptionPayment.Refundable,
                                        SubscriptionItemType.Normal,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}",
                                        itemDateTime,
                                        null,
                                        itemDateTime,
                                        itemDateTime.AddDays(1).AddSeconds(-1),
                                        remark1: null,
                                        remark2: null,
                                        remark3: null,
                                        originalPrice,
                                        price,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}",
                                        null,
                                        null,
                                        null,
                                        null,
                                        itemDateTime,
                                        null,
                                        price,
                                        0,
                                        null,
                                        null,
                                        itemDateTime
                                    );
                                    subscriptionItems.Add(subscriptionItem);
                                    itemDateTime = itemDateTime.AddDays(-1);
                                }

                                // The negative range is paired from its end backwards to match
                                // that descending order: the first item, the latest new day, gets
                                // the latest negative day.
                                if (subscriptionPayment.NegativeResourceBeginDateUtc != null && subscriptionPayment.NegativeResourceEndDateUtc != null)
                                {
                                    int itemIndex = 0;
                                    for (var durationItemDateTime = subscriptionPayment.NegativeResourceEndDateUtc.Value; durationItemDateTime.CompareTo(subscriptionPayment.NegativeResourceBeginDateUtc.Value) >= 0; durationItemDateTime = durationItemDateTime.AddDays(-1))
                                    {
                                        subscriptionItems[itemIndex].NegativeBelongDate = durationItemDateTime;
                                        itemIndex++;
                                    }
                                }
                                foreach (var subscriptionItem in subscriptionItems)
                                {
                                    if (existingSubscriptionItems.Any(x => x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime))
                                    {
                                        intersectSubscriptionItems.Add(subscriptionItem);
                                    }
                                    else
                                    {
                                        insertingSubscriptionItems.Add(subscriptionItem);
                                    }
                                }
                                // Matched existing days become Postponed with a null amount
                                // instead of being reset. The repricing, close-out and abolish
                                // passes work as in the forward cases.
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (intersectSubscriptionItems.Any(x => x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime))
                                    {
                                        existingSubscriptionItem.SubscriptionPaymentId = subscriptionPaymentId;
                                        existingSubscriptionItem.OriginalPrice = originalPrice;
                                        existingSubscriptionItem.Price = price;
                                        existingSubscriptionItem.Amount = null;
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Postponed;
                                        existingSubscriptionItem.ConsumedDateTime = null;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                    else
                                    {
                                        if (price != existingSubscriptionItem.Price)
                                        {
                                            existingSubscriptionItem.Price = price;
                                            if (existingSubscriptionItem.Amount != null && existingSubscriptionItem.Amount != decimal.Zero)
                                            {
                                                existingSubscriptionItem.Amount = price;
                                            }
                                            if (existingSubscriptionItem.State == SubscriptionItemStatus.Used)
                                            {
                                                if (existingSubscriptionItem.ConsumedDateTime != null)
                                                {
                                                    existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Amount;
                                                    if (existingSubscriptionItem.NegativeBelongDate != null)
                                                    {
                                                        existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Price;
                                                    }
                                                }
                                            }
                                            updatingSubscriptionItems.Add(existingSubscriptionItem);
                                        }
                                    }
                                    if (existingSubscriptionItem.State == SubscriptionItemStatus.Initialized
                                        && existingSubscriptionItem.ConsumedDateTime == null
                                        && existingSubscriptionItem.EndTime != null && existingSubscriptionItem.EndTime.Value < Clock.Now.ToUniversalTime())
                                    {
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Used;
                                        existingSubscriptionItem.ConsumedDateTime = existingSubscriptionItem.EndTime;
                                        existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Amount;
                                        if (existingSubscriptionItem.NegativeBelongDate != null)
                                        {
                                            existingSubscriptionItem.ConsumedAmount = existingSubscriptionItem.Price;
                                        }
                                        existingSubscriptionItem.Refundable = false;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (subscriptionItems.Any(x => x.NegativeBelongDate == existingSubscriptionItem.BelongDate))
                                    {
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Abolish;
                                        existingSubscriptionItem.Amount = null;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        existingSubscriptionItem.ConsumedDateTime = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                            }
                        }
                        // Refund range (negative amount, end before begin): items are generated
                        // backwards with amount -price, and no negative pairing is done.
                        if (subscriptionPayment.ActualAmount < 0)
                        {
                            if (subscriptionPayment.ResourceEndDateUtc < subscriptionPayment.ResourceBeginDateUtc)
                            {
                                var itemDateTime = subscriptionPayment.ResourceBeginDateUtc.Value;
                                while (itemDateTime.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) >= 0)
                                {
                                    var subscriptionItem = new SubscriptionItem(
                                        GuidGenerator.Create(),
                                        subscription.Id, subscriptionPayment.Id, resource.Id,
                                        resource.ResourceCategoryId, resource.ResourceTypeId, subscription.AppUserId,
                                        SubscriptionItemStatus.Initialized,
                                        SubscriptionConsumingMode.ByTime, 0L, true, true, true, true, true, subscriptionPayment.Refundable,
                                        SubscriptionItemType.Normal,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}",
                                        itemDateTime,
                                        null,
                                        itemDateTime,
                                        itemDateTime.AddDays(1).AddSeconds(-1),
                                        remark1: null,
                                        remark2: null,
                                        remark3: null,
                                        originalPrice,
                                        price,
                                        $"{subscription.Name}-{itemDateTime.ToLocalTime().Date.ToString("yyyy-MM-dd")}",
                                        null,
                                        null,
                                        null,
                                        null,
                                        itemDateTime,
                                        null,
                                        price,
                                        -price,
                                        null,
                                        null,
                                        itemDateTime
                                    );
                                    subscriptionItems.Add(subscriptionItem);
                                    itemDateTime = itemDateTime.AddDays(-1);
                                }
                                foreach (var subscriptionItem in subscriptionItems)
                                {
                                    if (existingSubscriptionItems.Any(x => x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime))
                                    {
                                        intersectSubscriptionItems.Add(subscriptionItem);
                                    }
                                    else
                                    {
                                        insertingSubscriptionItems.Add(subscriptionItem);
                                    }
                                }
                                // A matched existing day is refunded only if it is still
                                // refundable and its price is not negative. It then gets state
                                // Refund, amount -price and RefundAmount price, and is no longer
                                // refundable. Existing items are not repriced or closed out in
                                // this branch. Generated days with no existing match go to the
                                // insert list.
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (intersectSubscriptionItems.Any(x => x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime) && existingSubscriptionItem.Refundable && existingSubscriptionItem.Price >= decimal.Zero)
                                    {
                                        existingSubscriptionItem.SubscriptionPaymentId = subscriptionPaymentId;
                                        existingSubscriptionItem.OriginalPrice = originalPrice;
                                        existingSubscriptionItem.Price = price;
                                        existingSubscriptionItem.Amount = -price;
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Refund;
                                        existingSubscriptionItem.RefundAmount = price;
                                        existingSubscriptionItem.Refundable = false;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                                // This abolish pass compares against the matched generated items
                                // rather than all generated items.
                                foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                {
                                    if (intersectSubscriptionItems.Any(x => x.NegativeBelongDate == existingSubscriptionItem.BelongDate))
                                    {
                                        existingSubscriptionItem.State = SubscriptionItemStatus.Abolish;
                                        existingSubscriptionItem.Amount = null;
                                        existingSubscriptionItem.ConsumedAmount = null;
                                        existingSubscriptionItem.ConsumedDateTime = null;
                                        updatingSubscriptionItems.Add(existingSubscriptionItem);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (subscription.SubscriptionType == SubscriptionType.CountCard)
                {
                    // Per-use list price is the hourly price, or Price divided by
                    // PriceAllowedResourceQuantity when both are set: 1000 for 20 uses gives 50.
                    var originalItemPrice = resource.HourlyPrice;
                    if (resource.Price != null && resource.PriceAllowedResourceQuantity != null)
                    {
                        originalItemPrice = resource.Price / resource.PriceAllowedResourceQuantity;
                    }
                    // The actual per-use price differs only when the amount paid differs from the
                    // list Price and a positive unit count exists. For example, 900 paid for 20
                    // uses gives 45, rounded to four decimals with ties to even.
                    var subscriptionItemPrice = originalItemPrice;
                    if (resource.Price != null && subscriptionPayment.ActualAmount != resource.Price)
                    {
                        if (subscriptionPayment.SubscriptionCount != null && subscriptionPayment.SubscriptionCount > 0)
                        {
                            subscriptionItemPrice = Math.Round(subscriptionPayment.ActualAmount / (subscriptionPayment.SubscriptionCount.Value), 4, MidpointRounding.ToEven);
                        }
                    }
                    if (subscriptionPayment.SubscriptionCount != null && subscriptionPayment.SubscriptionCount > 0)
                    {
                        if (subscription.Count != null)
                        {
                            // A zero actual or list amount marks the items as free.
                            var subscriptionItemType = SubscriptionItemType.Normal;
                            if (subscriptionPayment.ActualAmount == decimal.Zero || subscriptionPayment.Amount == decimal.Zero)
                            {
                                subscriptionItemType = SubscriptionItemType.FreeSubscription;
                            }
                            // Items are numbered after the units that existed before this payment:
                            // with subscription.Count 30 and SubscriptionCount 10, numbers run
                            // from 21 to 30. A Count of 0 or less produces no items, because the
                            // loop ends at Count.
                            var startCountNumber = 0;
                            var lastCountNumber = subscription.Count.Value;
                            if (subscription.Count != null)
                            {
                                if (subscription.Count > 0)
                                {
                                    startCountNumber = subscription.Count.Value - subscriptionPayment.SubscriptionCount.Value;
                                }
                            }
                            for (int i = startCountNumber; i < lastCountNumber; i++)
                            {
                                var subscriptionItem = new SubscriptionItem(
                                    GuidGenerator.Create(),
                                    subscription.Id, subscriptionPayment.Id, resource.Id,
                                    resource.ResourceCategoryId, resource.ResourceTypeId, subscription.AppUserId,
                                    SubscriptionItemStatus.Initialized, SubscriptionConsumingMode.ByChargeItem, 0L,
                                    true, true, true, true, true, subscriptionPayment.Refundable,
                                    subscriptionItemType, $"{subscription.Name}-{i + 1}", null, null, null, null,
                                    remark1: null, remark2: null, remark3: null, originalItemPrice, subscriptionItemPrice,
                                    $"{subscription.Name}-{i + 1}", null, null, null, null, null, null, originalItemPrice, subscriptionItemPrice, null, null, null
                                    );
                                subscriptionItems.Add(subscriptionItem);
                            }
                        }
                    }

                    // Count-card items are never matched against existing ones; every generated
                    // item is inserted.
                    foreach (var subscriptionItem in subscriptionItems)
                    {
                        insertingSubscriptionItems.Add(subscriptionItem);
                    }
                }

                // Both batches are saved at once, and an empty list skips its call.
                if (insertingSubscriptionItems.Count > 0)
                {
                    await _subscriptionItemRepository.InsertManyAsync(insertingSubscriptionItems, true);
                }
                if (updatingSubscriptionItems.Count > 0)
                {
                    await _subscriptionItemRepository.UpdateManyAsync(updatingSubscriptionItems, true);
                }
            }
        }
        #endregion [private methods]
    }
}
