/*
 * Serves subscription records: a paged list and an Excel export enriched with payment figures,
 * single reads, picker lookups for resources, resource types and users, and create, update and
 * delete. Read paths load rows from the subscription repository, attach user entities, and map
 * them to DTOs. They then ask the payment manager for total, cumulative and current-window
 * figures, formatting amounts as currency in the current culture. Creates and updates keep at most
 * one subscription per user and resource through the subscription manager and record change
 * entries. The extension prerequisite compares a student's checkout date with the subscription end
 * date to price extra or refundable days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Permissions;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Shared;
using Zaltavan.EC.Subscriptions.Exporting;
using Zaltavan.School.Students;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Zaltavan.EC.Subscriptions
{
    /// <summary>
    /// RemoteService(IsEnabled = false) turns off ABP's automatic remote endpoint for this service.
    /// The class-level policy applies to every method, so a method with its own Authorize attribute
    /// needs both the class policy and its own narrower one.
    /// </summary>
    [RemoteService(IsEnabled = false)]
    [Authorize("EC.Subscriptions")]
    public class SubscriptionsAppService : ECAppService, ISubscriptionsAppService
    {
        /// <summary>
        /// 订阅存储库
        /// </summary>
        private readonly ISubscriptionRepository _subscriptionRepository;
        /// <summary>
        /// 资源存储库
        /// </summary>
        private readonly IRepository<Resource, Guid> _resourceRepository;
        /// <summary>
        /// 资源类型存储库
        /// </summary>
        private readonly IRepository<ResourceType, Guid> _resourceTypeRepository;
        /// <summary>
        /// 订阅更改存储库
        /// </summary>
        private readonly ISubscriptionChangeRepository _subscriptionChangeRepository;
        /// <summary>
        /// 应用程序用户存储库
        /// </summary>
        private readonly IRepository<IdentityUser, Guid> _appUserRepository;
        /// <summary>
        /// 学员服务接口
        /// </summary>
        private readonly IStudentsAppService _studentsAppService;
        /// <summary>
        /// 订阅管理器
        /// </summary>
        private readonly ISubscriptionManager _subscriptionManager;
        /// <summary>
        /// 订阅更改管理器
        /// </summary>
        private readonly ISubscriptionChangeManager _subscriptionChangeManager;
        /// <summary>
        /// 订阅付款管理器
        /// </summary>
        private readonly ISubscriptionPaymentManager _subscriptionPaymentManager;
        /// <summary>
        /// 订阅Excel导出器
        /// </summary>
        private readonly ISubscriptionExcelExporter _subscriptionExcelExporter;

        /// <summary>
        /// 订阅应用程序服务
        /// </summary>
        /// <param name="subscriptionRepository">订阅存储库</param>
        /// <param name="resourceRepository">资源存储库</param>
        /// <param name="resourceTypeRepository">资源类型存储库</param>
        /// <param name="subscriptionChangeRepository">订阅更改存储库</param>
        /// <param name="appUserRepository">应用程序用户存储库</param>
        /// <param name="studentsAppService">学生服务接口</param>
        /// <param name="subscriptionManager">订阅管理器</param>
        /// <param name="subscriptionChangeManager">订阅更改管理器</param>
        /// <param name="subscriptionPaymentManager">订阅付款管理器</param>
        /// <param name="subscriptionExcelExporter">订阅Excel导出器</param>
        public SubscriptionsAppService(
            ISubscriptionRepository subscriptionRepository,
            IRepository<Resource, Guid> resourceRepository,
            IRepository<ResourceType, Guid> resourceTypeRepository,
            ISubscriptionChangeRepository subscriptionChangeRepository,
            IRepository<IdentityUser, Guid> appUserRepository,
            IStudentsAppService studentsAppService,
            ISubscriptionManager subscriptionManager,
            ISubscriptionChangeManager subscriptionChangeManager,
            ISubscriptionPaymentManager subscriptionPaymentManager,
            ISubscriptionExcelExporter subscriptionExcelExporter)
        {
            // Every dependency is injected and stored once. The service keeps no other state
            // between calls, so each method works only from its arguments, the repositories and
            // the ambient tenant, user and clock.
            _subscriptionRepository = subscriptionRepository;
            _resourceRepository = resourceRepository;
            _resourceTypeRepository = resourceTypeRepository;
            _subscriptionChangeRepository = subscriptionChangeRepository;
            _appUserRepository = appUserRepository;
            _studentsAppService = studentsAppService;
            _subscriptionManager = subscriptionManager;
            _subscriptionChangeManager = subscriptionChangeManager;
            _subscriptionPaymentManager = subscriptionPaymentManager;
            _subscriptionExcelExporter = subscriptionExcelExporter;
        }

        /// <summary>
        /// 获取订阅列表
        /// </summary>
        /// <param name="input">查询条件</param>
        /// <returns>订阅列表</returns>
        public virtual async Task<PagedResultDto<SubscriptionWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionsInput input)
        {
            // Client sort keys name the local-time DTO properties, but the repository sorts rows
            // whose Subscription holds UTC columns. For example "subscriptionBeginDate desc"
            // becomes "Subscription.SubscriptionBeginDateUtc desc". String.Replace is ordinal and
            // case-sensitive, so only this exact spelling is rewritten.
            if (!string.IsNullOrWhiteSpace(input.Sorting))
            {
                input.Sorting = input.Sorting.Replace("subscriptionBeginDate", "Subscription.SubscriptionBeginDateUtc")
                                             .Replace("subscriptionEndDate", "Subscription.SubscriptionEndDateUtc");
            }
            // The count takes the same filters as the page query but no sorting or paging, so
            // TotalCount covers all matches rather than just the returned page.
            var totalCount = await _subscriptionRepository.GetCountAsync(input.FilterText, input.Name, input.DisplayName, input.SubscriptionBeginDateUtcMin, input.SubscriptionBeginDateUtcMax, input.SubscriptionEndDateUtcMin, input.SubscriptionEndDateUtcMax, input.IsInTrialPeriod, input.PaymentType, input.State, input.IsActive, input.AmountMin, input.AmountMax, input.RefundedAmountMin, input.RefundedAmountMax, input.Remark, input.PaymentState, input.IsAllowAmountNotEqual, input.AmountNotEqualReason, input.OriginalPaymentAmountMin, input.OriginalPaymentAmountMax, input.PaymentDiscountMin, input.PaymentDiscountMax, input.ActualPaymentAmountMin, input.ActualPaymentAmountMax, input.PendingRefundAmountMin, input.PendingRefundAmountMax, input.CompletionTimeMin, input.CompletionTimeMax, input.CanceledTimeMin, input.CanceledTimeMax, input.Currency, input.SubscriptionType, input.CountMin, input.CountMax, input.RemainingCountMin, input.RemainingCountMax, input.ResourceId, input.ResourceTypeId, input.AppUserId);
            var items = await _subscriptionRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.DisplayName, input.SubscriptionBeginDateUtcMin, input.SubscriptionBeginDateUtcMax, input.SubscriptionEndDateUtcMin, input.SubscriptionEndDateUtcMax, input.IsInTrialPeriod, input.PaymentType, input.State, input.IsActive, input.AmountMin, input.AmountMax, input.RefundedAmountMin, input.RefundedAmountMax, input.Remark, input.PaymentState, input.IsAllowAmountNotEqual, input.AmountNotEqualReason, input.OriginalPaymentAmountMin, input.OriginalPaymentAmountMax, input.PaymentDiscountMin, input.PaymentDiscountMax, input.ActualPaymentAmountMin, input.ActualPaymentAmountMax, input.PendingRefundAmountMin, input.PendingRefundAmountMax, input.CompletionTimeMin, input.CompletionTimeMax, input.CanceledTimeMin, input.CanceledTimeMax, input.Currency, input.SubscriptionType, input.CountMin, input.CountMax, input.RemainingCountMin, input.RemainingCountMax, input.ResourceId, input.ResourceTypeId, input.AppUserId, input.Sorting, input.MaxResultCount, input.SkipCount);
            // Each row's user is loaded one at a time. An empty AppUserId is skipped, so those
            // rows keep whatever AppUser the repository returned. ABP's GetAsync throws
            // EntityNotFoundException for an id with no row, which fails the whole list.
            foreach (var item in items)
            {
                if (item.Subscription.AppUserId != Guid.Empty)
                {
                    item.AppUser = await _appUserRepository.GetAsync(item.Subscription.AppUserId);
                }
            }
            // Mapping happens after the users are attached so the DTOs carry them. The payment
            // figures are then set on the DTOs, not on the entities.
            var result = ObjectMapper.Map<List<SubscriptionWithNavigationProperties>, List<SubscriptionWithNavigationPropertiesDto>>(items);
            // CreateSpecificCulture turns a neutral culture such as "en" into a specific one such
            // as "en-US", which the "C" format needs for a currency symbol. Under en-US, 1234.5m
            // formats as "$1,234.50".
            var cultureName = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).Name;
            var currentCultureInfo = new System.Globalization.CultureInfo(cultureName);
            foreach (var item in result)
            {
                // Each row costs three payment-manager calls plus up to three user lookups, so the
                // work grows linearly with page size.
                var totalPaymentAmount = await _subscriptionPaymentManager.GetSubscriptionTotalPaymentAmountAsync(item.Subscription.TenantId, item.Subscription.Id);
                var cumulativePaymentAmount = await _subscriptionPaymentManager.GetSubscriptionCumulativePaymentAmountAsync(item.Subscription.TenantId, item.Subscription.Id);
                // Default window when the caller sends no bounds: begin is tomorrow at midnight
                // and end is today. If Clock.Now falls on day D, begin is D+1 00:00 and end
                // becomes D 23:59:59 after the widening below.
                DateTime? beginDate = Clock.Now.Date.AddDays(1);
                DateTime? endDate = Clock.Now.Date;
                // Each caller bound replaces its default independently. The begin value is used
                // exactly as given, including any time of day, while the end value is widened to
                // the end of its day.
                if (input.CurrentCumulativePaymentBeginDate != null) beginDate = input.CurrentCumulativePaymentBeginDate;
                if (input.CurrentCumulativePaymentEndDate != null) endDate = input.CurrentCumulativePaymentEndDate;
                // The end moves to the last second of its calendar day. A value at any time on day
                // D becomes D 23:59:59, so that whole day falls inside the window; a null end
                // stays null.
                endDate = endDate?.Date.AddDays(1).AddSeconds(-1);

                // The result bundles the amount, span, valid and refundable day counts, their
                // remarks, the daily price and the effective window for this subscription between
                // the two bounds. The lines below copy those values onto the DTO.
                var curCumulativePayment = await _subscriptionPaymentManager.GetSubscriptionCurrentCumulativePaymentAmountAsync(item.Subscription.TenantId, item.Subscription.Id, beginDate, endDate);

                item.TotalPaymentAmount = totalPaymentAmount;
                item.TotalPaymentAmountString = totalPaymentAmount.ToString("C", currentCultureInfo);
                item.TotalValidDays = curCumulativePayment.TotalValidDays;
                item.CumulativePaymentAmount = cumulativePaymentAmount;
                item.CumulativePaymentAmountString = cumulativePaymentAmount.ToString("C", currentCultureInfo);
                // The valid-item count comes from the current-window result, not from the
                // cumulative amount call above it.
                item.CumulativePaymentValidItems = curCumulativePayment.CumulativeValidDays;
                item.CurrentCumulativePaymentAmount = curCumulativePayment.Amount;
                item.CurrentCumulativePaymentAmountString = curCumulativePayment.Amount.ToString("C", currentCultureInfo);
                item.CurrentCumulativePaymentSpanDays = curCumulativePayment.SpanDays;
                item.CurrentCumulativePaymentValidDays = curCumulativePayment.ValidDays;
                item.CurrentCumulativePaymentValidDaysRemark = curCumulativePayment.ValidDaysRemark;
                item.CurrentCumulativePaymentRefundableDays = curCumulativePayment.RefundableDays;
                item.CurrentCumulativePaymentRefundableDaysRemark = curCumulativePayment.RefundableDaysRemark;
                item.CurrentResourceDailyPrice = curCumulativePayment.ResourceDailyPrice;
                item.CurrentCumulativePaymentBeginDate = curCumulativePayment.BeginDate;
                item.CurrentCumulativePaymentEndDate = curCumulativePayment.EndDate;
                // Stored dates are UTC. ToLocalTime converts them with the server's time zone, not
                // the caller's. A value with Kind Unspecified is treated as UTC, and a Local value
                // is returned unchanged.
                item.SubscriptionBeginDate = item.Subscription.SubscriptionBeginDateUtc?.ToLocalTime();
                item.SubscriptionEndDate = item.Subscription.SubscriptionEndDateUtc?.ToLocalTime();
                // Creator and last modifier are resolved to user DTOs on the nested subscription.
                // Only the list view does this; the export and single reads leave them unset.
                if (item.Subscription.CreatorId != null)
                {
                    item.Subscription.Creator = ObjectMapper.Map<IdentityUser, IdentityUserDto>(await _appUserRepository.GetAsync(item.Subscription.CreatorId.Value));
                }
                if (item.Subscription.LastModifierId != null)
                {
                    item.Subscription.Modifier = ObjectMapper.Map<IdentityUser, IdentityUserDto>(await _appUserRepository.GetAsync(item.Subscription.LastModifierId.Value));
                }
            }

            // TotalCount comes from the unpaged count, while Items holds only the page requested
            // through SkipCount and MaxResultCount.
            return new PagedResultDto<SubscriptionWithNavigationPropertiesDto>
            {
                TotalCount = totalCount,
                Items = result
            };
        }

        /// <summary>
        /// 按清单获取Excel
        /// </summary>
        /// <param name="input">获取订阅输入</param>
        /// <returns></returns>
        public virtual async Task<FileDto> GetListToExcelAsync(GetSubscriptionsInput input)
        {
            // The same sort-key rewrite as the list, for the same reason.
            if (!string.IsNullOrWhiteSpace(input.Sorting))
            {
                input.Sorting = input.Sorting.Replace("subscriptionBeginDate", "Subscription.SubscriptionBeginDateUtc")
                                             .Replace("subscriptionEndDate", "Subscription.SubscriptionEndDateUtc");
            }
            // The page size is raised to int.MaxValue so every match goes into the file. SkipCount
            // is still taken from the input, so a non-zero value drops leading rows. The caller's
            // input object is changed in place.
            input.MaxResultCount = int.MaxValue;
            var items = await _subscriptionRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.DisplayName, input.SubscriptionBeginDateUtcMin, input.SubscriptionBeginDateUtcMax, input.SubscriptionEndDateUtcMin, input.SubscriptionEndDateUtcMax, input.IsInTrialPeriod, input.PaymentType, input.State, input.IsActive, input.AmountMin, input.AmountMax, input.RefundedAmountMin, input.RefundedAmountMax, input.Remark, input.PaymentState, input.IsAllowAmountNotEqual, input.AmountNotEqualReason, input.OriginalPaymentAmountMin, input.OriginalPaymentAmountMax, input.PaymentDiscountMin, input.PaymentDiscountMax, input.ActualPaymentAmountMin, input.ActualPaymentAmountMax, input.PendingRefundAmountMin, input.PendingRefundAmountMax, input.CompletionTimeMin, input.CompletionTimeMax, input.CanceledTimeMin, input.CanceledTimeMax, input.Currency, input.SubscriptionType, input.CountMin, input.CountMax, input.RemainingCountMin, input.RemainingCountMax, input.ResourceId, input.ResourceTypeId, input.AppUserId, input.Sorting, input.MaxResultCount, input.SkipCount);
            // Users are attached per row exactly as in the list, with the same handling for empty
            // ids and missing users.
            foreach (var item in items)
            {
                if (item.Subscription.AppUserId != Guid.Empty)
                {
                    item.AppUser = await _appUserRepository.GetAsync(item.Subscription.AppUserId);
                }
            }
            var result = ObjectMapper.Map<List<SubscriptionWithNavigationProperties>, List<SubscriptionWithNavigationPropertiesDto>>(items);
            var cultureName = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).Name;
            var currentCultureInfo = new System.Globalization.CultureInfo(cultureName);
            // Enrichment matches the list, including its default and widened date window. It also
            // fills the by-subscription-items figures but skips the creator and modifier lookups.
            foreach (var item in result)
            {
                var totalPaymentAmount = await _subscriptionPaymentManager.GetSubscriptionTotalPaymentAmountAsync(item.Subscription.TenantId, item.Subscription.Id);
                var cumulativePaymentAmount = await _subscriptionPaymentManager.GetSubscriptionCumulativePaymentAmountAsync(item.Subscription.TenantId, item.Subscription.Id);
                DateTime? beginDate = Clock.Now.Date.AddDays(1);
                DateTime? endDate = Clock.Now.Date;
                if (input.CurrentCumulativePaymentBeginDate != null) beginDate = input.CurrentCumulativePaymentBeginDate;
                if (input.CurrentCumulativePaymentEndDate != null) endDate = input.CurrentCumulativePaymentEndDate;
                endDate = endDate?.Date.AddDays(1).AddSeconds(-1);
                var curCumulativePayment = await _subscriptionPaymentManager.GetSubscriptionCurrentCumulativePaymentAmountAsync(item.Subscription.TenantId, item.Subscription.Id, beginDate, endDate);
                item.TotalPaymentAmount = totalPaymentAmount;
                item.TotalPaymentAmountString = totalPaymentAmount.ToString("C", currentCultureInfo);
                item.TotalValidDays = curCumulativePayment.TotalValidDays;
                item.CumulativePaymentAmount = cumulativePaymentAmount;
                item.CumulativePaymentAmountString = cumulativePaymentAmount.ToString("C", currentCultureInfo);
                item.CumulativePaymentValidItems = curCumulativePayment.CumulativeValidDays;
                item.CurrentCumulativePaymentSpanDays = curCumulativePayment.SpanDays;
                item.CurrentCumulativePaymentAmount = curCumulativePayment.Amount;
                item.CurrentCumulativePaymentAmountString = curCumulativePayment.Amount.ToString("C", currentCultureInfo);
                item.CurrentCumulativePaymentValidDays = curCumulativePayment.ValidDays;
                item.CurrentCumulativePaymentValidDaysRemark = curCumulativePayment.ValidDaysRemark;
                item.CurrentCumulativePaymentRefundableDays = curCumulativePayment.RefundableDays;
                item.CurrentCumulativePaymentRefundableDaysRemark = curCumulativePayment.RefundableDaysRemark;
                // The by-items amount, valid days, refundable days and their remarks are filled
                // only in the export path. Their amount is formatted with the same currency
                // culture as the other figures.
                item.CurrentCumulativePaymentAmountBySubscriptionItems = curCumulativePayment.AmountBySubscriptionItems;
                item.CurrentCumulativePaymentAmountStringBySubscriptionItems = curCumulativePayment.AmountBySubscriptionItems.ToString("C", currentCultureInfo);
                item.CurrentCumulativePaymentValidDaysBySubscriptionItems = curCumulativePayment.ValidDaysBySubscriptionItems;
                item.CurrentCumulativePaymentValidDaysRemarkBySubscriptionItems = curCumulativePayment.ValidDaysRemarkBySubscriptionItems;
                item.CurrentCumulativePaymentRefundableDaysBySubscriptionItems = curCumulativePayment.RefundableDaysBySubscriptionItems;
                item.CurrentCumulativePaymentRefundableDaysRemarkBySubscriptionItems = curCumulativePayment.RefundableDaysRemarkBySubscriptionItems;
                item.CurrentResourceDailyPrice = curCumulativePayment.ResourceDailyPrice;
                item.CurrentCumulativePaymentBeginDate = curCumulativePayment.BeginDate;
                item.CurrentCumulativePaymentEndDate = curCumulativePayment.EndDate;
                item.SubscriptionBeginDate = item.Subscription.SubscriptionBeginDateUtc?.ToLocalTime();
                item.SubscriptionEndDate = item.Subscription.SubscriptionEndDateUtc?.ToLocalTime();
            }

            // The exporter receives the fully populated DTOs and produces the file result returned
            // to the caller.
            return await _subscriptionExcelExporter.ExportToFile(result);
        }

        /// <summary>
        /// 获取带导航属性
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<SubscriptionWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
        {
            // The repository result is mapped straight to the DTO. The user and payment figures
            // are added afterwards.
            var result = ObjectMapper.Map<SubscriptionWithNavigationProperties, SubscriptionWithNavigationPropertiesDto>(await _subscriptionRepository.GetWithNavigationPropertiesAsync(id));

            // A user is attached only when the subscription has a non-empty AppUserId. Unlike the
            // list, the entity is mapped to a user DTO here.
            if (result.Subscription != null && result.Subscription.AppUserId != Guid.Empty)
            {
                var user = await _appUserRepository.GetAsync(result.Subscription.AppUserId);
                result.AppUser = ObjectMapper.Map<IdentityUser, IdentityUserDto>(user);
            }

            // Both dates are converted from UTC to server-local time, the same as in the list.
            result.SubscriptionBeginDate = result.Subscription.SubscriptionBeginDateUtc?.ToLocalTime();
            result.SubscriptionEndDate = result.Subscription.SubscriptionEndDateUtc?.ToLocalTime();
            var cultureName = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).Name;
            var currentCultureInfo = new System.Globalization.CultureInfo(cultureName);
            var totalPaymentAmount = await _subscriptionPaymentManager.GetSubscriptionTotalPaymentAmountAsync(result.Subscription.TenantId, result.Subscription.Id);
            result.TotalPaymentAmount = totalPaymentAmount;
            result.TotalPaymentAmountString = totalPaymentAmount.ToString("C", currentCultureInfo);
            var cumulativePaymentAmount = await _subscriptionPaymentManager.GetSubscriptionCumulativePaymentAmountAsync(result.Subscription.TenantId, result.Subscription.Id);
            result.CumulativePaymentAmount = cumulativePaymentAmount;
            result.CumulativePaymentAmountString = cumulativePaymentAmount.ToString("C", currentCultureInfo);
            // This window runs from tomorrow at midnight to the subscription's local end date as
            // stored. The end is not widened to the end of its day. When no end date is stored,
            // the manager receives a null end.
            DateTime? beginDate = Clock.Now.Date.AddDays(1);
            DateTime? endDate = result.Subscription.SubscriptionEndDateUtc?.ToLocalTime();
            var curCumulativePayment = await _subscriptionPaymentManager.GetSubscriptionCurrentCumulativePaymentAmountAsync(result.Subscription.TenantId, result.Subscription.Id, beginDate, endDate);

            result.CurrentCumulativePaymentAmount = curCumulativePayment.Amount;
            result.CurrentCumulativePaymentAmountString = curCumulativePayment.Amount.ToString("C", currentCultureInfo);
            // The refundable amount shown on the detail view is the by-subscription-items
            // refundable figure for that remaining window.
            result.SubscriptionRefundableAmount = curCumulativePayment.RefundableAmountBySubscriptionItems;
            result.SubscriptionRefundableAmountString = curCumulativePayment.RefundableAmountBySubscriptionItems.ToString("C", currentCultureInfo);

            return result;
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<SubscriptionDto> GetAsync(Guid id)
        {
            // Returns the bare entity mapping, with no users, navigation data or payment figures.
            // ABP's GetAsync throws when the id does not exist.
            return ObjectMapper.Map<Subscription, SubscriptionDto>(await _subscriptionRepository.GetAsync(id));
        }

        /// <summary>
        /// 根据过滤字符串获取资源搜索
        /// </summary>
        /// <param name="input">共享查找请求Dto</param>
        /// <returns></returns>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetResourceLookupAsync(LookupRequestDto input)
        {
            // The filter matches a substring of Name or DisplayName. Because && binds tighter than
            // ||, each null check guards only its own Contains. Inactive resources are always
            // excluded, with or without a filter.
            var query = (await _resourceRepository.GetQueryableAsync()).WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.Name != null && x.Name.Contains(input.Filter) || x.DisplayName != null && x.DisplayName.Contains(input.Filter))
                .Where(x => x.IsActive == true);
            // PageBy applies skip and take on the filtered query. ToDynamicListAsync from Dynamic
            // LINQ then runs the query asynchronously as a typed list.
            var resources = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Resource>();
            // The total comes from the unpaged query, so it counts all matches while the items
            // hold one page.
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<Resource>, List<LookupDto<Guid>>>(resources)
            };
        }
        /// <summary>
        /// 获取资源类型查找
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task<PagedResultDto<LookupDto<Guid?>>> GetResourceTypeLookupAsync(LookupRequestDto input)
        {
            // Resource types match on DisplayName only and include inactive ones. The lookup key
            // type is Guid? so it can bind to an optional field.
            var query = (await _resourceTypeRepository.GetQueryableAsync()).WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.DisplayName != null && x.DisplayName.Contains(input.Filter));

            var resourceTypes = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<ResourceType>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid?>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<ResourceType>, List<LookupDto<Guid?>>>(resourceTypes)
            };
        }
        /// <summary>
        /// 获取应用程序用户查找
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetAppUserLookupAsync(LookupRequestDto input)
        {
            // A user matches on user name, given name, surname, or surname followed directly by
            // given name. For Surname "Ab" and Name "Cd", the filter "bCd" matches only through
            // the joined form. Only active users are offered.
            var query = (await _appUserRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.UserName != null && x.UserName.Contains(input.Filter) || x.Name != null && x.Name.Contains(input.Filter)
                || x.Surname != null && x.Surname.Contains(input.Filter) || x.Surname != null && x.Name != null && (x.Surname + x.Name).Contains(input.Filter))
                .Where(x => x.IsActive == true);
            var appUsers = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<IdentityUser>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<IdentityUser>, List<LookupDto<Guid>>>(appUsers)
            };
        }
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize("EC.Subscriptions.Delete")]
        public virtual async Task DeleteAsync(Guid id)
        {
            // Deletes by id only. No subscription change entry is written, unlike create and
            // update.
            await _subscriptionRepository.DeleteAsync(id);
        }
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("EC.Subscriptions.Create")]
        public virtual async Task<SubscriptionDto> CreateAsync(SubscriptionCreateDto input)
        {
            // Ids that equal Guid.Empty count as missing. The localized error is raised as a
            // user-facing exception logged at Warning level.
            if (input.ResourceId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["Resource"]], logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            if (input.AppUserId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["AppUser"]], logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            // Both lookups run before mapping. ABP's GetAsync throws for an unknown id, so a
            // missing resource or user stops creation.
            var resource = await _resourceRepository.GetAsync(input.ResourceId);
            var user = await _appUserRepository.GetAsync(input.AppUserId);

            var subscription = ObjectMapper.Map<SubscriptionCreateDto, Subscription>(input);
            // The tenant always comes from the current context, overriding anything the mapping
            // set.
            subscription.TenantId = CurrentTenant.Id;

            subscription.ResourceTypeId = resource.ResourceTypeId;
            // The price defaults to the resource's one-off Price, or its PeriodicPrice when Price
            // is null. An input Amount replaces it only when IsAllowAmountNotEqual is set and
            // Amount is not null. For example, Price null and PeriodicPrice 300 gives 300, and
            // with the flag and Amount 250 it gives 250.
            subscription.Amount = resource.Price ?? resource.PeriodicPrice;
            if (input.IsAllowAmountNotEqual)
            {
                if (input.Amount != null)
                {
                    subscription.Amount = input.Amount;
                }
            }
            // The subscription type is copied from the resource. Any value supplied in the input
            // is overwritten.
            subscription.SubscriptionType = resource.SubscriptionType;
            // Names join surname and given name, the user name in brackets, then the resource
            // name. Surname "Ab", Name "Cd", UserName "abcd" and resource "Room" give
            // "AbCd(abcd)-Room".
            subscription.Name = $"{user?.Surname + user?.Name}({user?.UserName})-{resource.Name}";
            subscription.DisplayName = $"{user?.Surname + user?.Name}({user?.UserName})-{resource.DisplayName}";

            // The duplicate check uses the resource's id and the mapped AppUserId, so a second
            // subscription for the same user and resource is rejected with a localized error.
            if (await _subscriptionManager.IsExistingSubscriptionAsync(subscription.TenantId, resource.Id, subscription.AppUserId) == false)
            {
                // Insertion comes first so the subscription's Id exists. The initial change entry
                // then records the Subscribed state with the Subscribe reason and the current
                // user.
                subscription = await _subscriptionRepository.InsertAsync(subscription);

                await _subscriptionManager.CreateSubscriptionChangeAsync(subscription.TenantId, subscription.Id, SubscriptionStatus.Subscribed, SubscriptionChangeReason.Subscribe, CurrentUser.Id);

                return ObjectMapper.Map<Subscription, SubscriptionDto>(subscription);
            }
            else
            {
                throw new UserFriendlyException(L["OneUserCannotSubscribeTheSameResourceTwice"], logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
            }
        }
        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("EC.Subscriptions.Edit")]
        public virtual async Task<SubscriptionDto> UpdateAsync(Guid id, SubscriptionUpdateDto input)
        {
            // Same required-id validation as create, with the same localized messages.
            if (input.ResourceId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["Resource"]], logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            if (input.AppUserId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["AppUser"]], logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
            }
            var subscription = await _subscriptionRepository.GetAsync(id);
            // The state is captured before the input overwrites it. The remark-editing branch
            // below uses it to find the change entry to update.
            var originalSubscriptionState = subscription.State;
            var resource = await _resourceRepository.GetAsync(input.ResourceId);
            var user = await _appUserRepository.GetAsync(input.AppUserId);

            // The uniqueness check runs only when the resource or user actually changes. An
            // unchanged pair skips it, so the subscription is never counted as its own duplicate.
            if (subscription.ResourceId != input.ResourceId || subscription.AppUserId != input.AppUserId)
            {
                if (await _subscriptionManager.IsExistingSubscriptionAsync(subscription.TenantId, input.ResourceId, input.AppUserId) == false)
                {
                    if (subscription.ResourceId != input.ResourceId)
                    {
                        resource = await _resourceRepository.GetAsync(input.ResourceId);
                        subscription.ResourceId = input.ResourceId;
                        subscription.ResourceTypeId = resource.ResourceTypeId;
                    }

                    if (subscription.AppUserId != input.AppUserId)
                    {
                        user = await _appUserRepository.GetAsync(input.AppUserId);
                        subscription.AppUserId = input.AppUserId;
                    }
                }
                else
                {
                    throw new UserFriendlyException(L["OneUserCannotSubscribeTheSameResourceTwice"], logLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
                }
            }
            else
            {
                // When the pair is unchanged, only the resource type is refreshed from the current
                // resource.
                if (subscription.ResourceId == input.ResourceId && subscription.AppUserId == input.AppUserId)
                {
                    subscription.ResourceTypeId = resource.ResourceTypeId;
                }
            }

            // Names are rebuilt on every update from the loaded user and resource, in the same
            // format as create, so renames of either are reflected.
            subscription.Name = $"{user?.Surname + user?.Name}({user?.UserName})-{resource.Name}";
            subscription.DisplayName = $"{user?.Surname + user?.Name}({user?.UserName})-{resource.DisplayName}";
            subscription.IsInTrialPeriod = input.IsInTrialPeriod;
            subscription.IsActive = input.IsActive;
            subscription.State = input.State;
            // A canceled subscription is always made inactive, whatever IsActive the input
            // carried.
            if (subscription.State == SubscriptionStatus.Canceled)
            {
                subscription.IsActive = false;
            }
            // Dates change only when the input flag is set and the caller holds the
            // ModifySubscriptionDate permission; otherwise the stored dates are kept without an
            // error. The end is the local midnight converted to UTC plus one day minus one second.
            // In UTC+8, a day-D end gives D-1 16:00 UTC, then D 15:59:59 UTC, which is D 23:59:59
            // local.
            if (input.IsAllowModifySubscriptionDate && await AuthorizationService.IsGrantedAsync("EC.Subscriptions.ModifySubscriptionDate"))
            {
                subscription.SubscriptionBeginDateUtc = input.SubscriptionBeginDate?.Date.ToUniversalTime();
                subscription.SubscriptionEndDateUtc = input.SubscriptionEndDate?.Date.ToUniversalTime().AddDays(1).AddSeconds(-1);
            }
            subscription.IsAllowAmountNotEqual = input.IsAllowAmountNotEqual;
            // The amount changes only under the allow flag with a non-null input amount. Otherwise
            // the stored amount is kept and is not recomputed from the resource price, even when
            // the resource changed.
            if (input.IsAllowAmountNotEqual)
            {
                if (input.Amount != null)
                {
                    subscription.Amount = input.Amount;
                }
            }
            subscription.AmountNotEqualReason = input.AmountNotEqualReason;
            subscription.Remark = input.Remark;
            // Unlike create, the subscription type here is taken from the input rather than from
            // the resource.
            subscription.SubscriptionType = input.SubscriptionType;
            subscription.Count = input.Count;
            subscription.RemainingCount = input.RemainingCount;

            // The subscription is saved before the change bookkeeping, so change entries follow
            // the persisted state.
            subscription = await _subscriptionRepository.UpdateAsync(subscription);

            // The latest change and the count of all changes for this subscription are read after
            // the save. Both feed the decision below.
            var latestSubscriptionChange = await _subscriptionChangeManager.GetLatestSubscriptionChangeAsync(CurrentTenant.Id, subscription.Id);
            var subscriptionChangeCount = await _subscriptionChangeRepository.CountAsync(x => x.SubscriptionId == subscription.Id);
            // A new entry is written when the latest entry's reason differs from the input reason,
            // or when the subscription has no entries yet. If the latest entry has reason X and
            // the input keeps X but changes the state, no new entry is added.
            if (
                (latestSubscriptionChange != null && latestSubscriptionChange.ChangeReason != input.ChangeReason)
                ||
                (
                    (latestSubscriptionChange != null && latestSubscriptionChange.State != input.State && latestSubscriptionChange.ChangeReason != input.ChangeReason)
                    ||
                    subscriptionChangeCount == 0)
                )
            {
                await _subscriptionManager.CreateSubscriptionChangeAsync(subscription.TenantId, subscription.Id, input.State, input.ChangeReason, CurrentUser.Id, input.ChangeRemark);
            }

            // When state and reason both equal the latest entry and only the remark differs, the
            // remark is edited in place. The entry chosen is the newest one, by ChangedTime then
            // CreationTime, that has the pre-update state and the latest reason.
            if (latestSubscriptionChange != null && latestSubscriptionChange.State == input.State && latestSubscriptionChange.ChangeReason == input.ChangeReason && latestSubscriptionChange.Remark != input.ChangeRemark)
            {
                var subscriptionChangeQueryable = (await _subscriptionChangeRepository.GetQueryableAsync()).Where(x => x.SubscriptionId == subscription.Id && x.State == originalSubscriptionState && x.ChangeReason == latestSubscriptionChange.ChangeReason).OrderByDescending(x => x.ChangedTime).ThenByDescending(x => x.CreationTime);
                // AsyncExecuter runs the ordered query asynchronously through ABP's
                // provider-neutral executor and returns null when no entry matches.
                var targetSubscriptionChange = await AsyncExecuter.FirstOrDefaultAsync(subscriptionChangeQueryable);
                if (targetSubscriptionChange != null)
                {
                    targetSubscriptionChange.Remark = input.ChangeRemark;
                    await _subscriptionChangeRepository.UpdateAsync(targetSubscriptionChange);
                }
            }

            return ObjectMapper.Map<Subscription, SubscriptionDto>(subscription);
        }

        /// <summary>
        /// 获取变更原因
        /// </summary>
        /// <param name="stateId"></param>
        /// <param name="selectedReasonId"></param>
        /// <returns></returns>
        public virtual SubscriptionChangeReasonsOutput GetChangeReasons(int stateId, int? selectedReasonId)
        {
            // Change reasons are numbered in blocks per state: state value s owns reason values s
            // through s+8. For stateId 10 the offered reasons are those valued 10 to 18, and the
            // one equal to selectedReasonId is marked selected.
            SubscriptionChangeReasonsOutput result = new SubscriptionChangeReasonsOutput();
            // Each enum value is labelled from the localization key
            // "Enum:SubscriptionChangeReason:<name>". The Split takes the short type name from the
            // full namespace-qualified name.
            var changeReasons = Enum.GetValues(typeof(SubscriptionChangeReason)).Cast<SubscriptionChangeReason>().Select(enumValue => new { ChangeReasonValue = Convert.ToInt32(enumValue), ChangeReasonText = L[$"Enum:{typeof(SubscriptionChangeReason).ToString().Split('.').Last()}:{enumValue}"] });

            result.ChangeReasons = changeReasons.Where(e => e.ChangeReasonValue >= stateId && e.ChangeReasonValue < stateId + 9).Select(e =>
                new ComboboxItemDto(e.ChangeReasonValue.ToString(), e.ChangeReasonText.ToString())
                {
                    IsSelected = selectedReasonId == e.ChangeReasonValue
                }).ToList();

            // For the Subscribed state the block list is replaced, and only the reason whose value
            // equals the state value is offered.
            if (stateId == (int)SubscriptionStatus.Subscribed)
            {
                result.ChangeReasons = changeReasons.Where(e => e.ChangeReasonValue == stateId).Select(e =>
                    new ComboboxItemDto(e.ChangeReasonValue.ToString(), e.ChangeReasonText.ToString())
                    {
                        IsSelected = selectedReasonId == e.ChangeReasonValue
                    }).ToList();
            }
            return result;
        }

        /// <summary>
        /// 获取最新变化
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<SubscriptionChangeDto> GetLatestChangeAsync(Guid id)
        {
            // Reads the newest change entry of the given subscription within the current tenant
            // and maps it to its DTO.
            var result = await _subscriptionChangeManager.GetLatestSubscriptionChangeAsync(CurrentTenant.Id, id);
            return ObjectMapper.Map<SubscriptionChange, SubscriptionChangeDto>(result);
        }

        /// <summary>
        /// 获取延长订阅的先决条件
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual async Task<ExtendSubscriptionDto> GetExtendSubscriptionPrerequisiteAsync(Guid id)
        {
            // A null subscription returns this default DTO, as does a subscription whose user has
            // no student record.
            ExtendSubscriptionDto extendSubscription = new ExtendSubscriptionDto();
            var subscription = await _subscriptionRepository.GetAsync(id);
            if (subscription != null)
            {
                var cultureName = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).Name;
                var currentCultureInfo = new System.Globalization.CultureInfo(cultureName);
                // The student is found through the subscription's user. Its checkout date drives
                // the number of extension days.
                var student = await _studentsAppService.GetByUserAsync(subscription.AppUserId);
                var resource = await _resourceRepository.GetAsync(subscription.ResourceId);
                if (student != null)
                {
                    // The check-out boundary is midnight after the checkout day, or tomorrow at
                    // midnight when no checkout date is set. A missing subscription end defaults
                    // to today at 23:59:59.
                    var checkoutDate = (student.CheckOutDate ?? Clock.Now.Date).AddDays(1);
                    var subscriptionEndDate = subscription.SubscriptionEndDateUtc?.ToLocalTime() ?? Clock.Now.Date.AddDays(1).AddSeconds(-1);
                    // Convert.ToInt32 rounds TotalDays to the nearest integer, with halves going
                    // to even. With checkout on day D and end on D-10 23:59:59, the gap is 10 days
                    // and 1 second, giving 10 days, priced at 10 times DailyPrice rounded to
                    // cents, or 0 when DailyPrice is null.
                    var diff = new TimeSpan(checkoutDate.Ticks - subscriptionEndDate.Ticks);
                    extendSubscription.ExtendDays = Convert.ToInt32(diff.TotalDays);
                    extendSubscription.Amount = Math.Round((decimal)extendSubscription.ExtendDays * (resource.DailyPrice ?? default), 2);
                    var totalPaymentAmount = await _subscriptionPaymentManager.GetSubscriptionTotalPaymentAmountAsync(subscription.TenantId, subscription.Id);
                    var cumulativePaymentAmount = await _subscriptionPaymentManager.GetSubscriptionCumulativePaymentAmountAsync(subscription.TenantId, subscription.Id);
                    // The window runs from the check-out boundary to the subscription end, scoped
                    // by CurrentTenant.Id rather than the subscription's own TenantId.
                    var curCumulativePayment = await _subscriptionPaymentManager.GetSubscriptionCurrentCumulativePaymentAmountAsync(CurrentTenant.Id, subscription.Id, checkoutDate, subscriptionEndDate);
                    // When the subscription outlasts the checkout, ExtendDays is negative and the
                    // amount becomes the negated window amount, so the value is a refund instead
                    // of a charge.
                    if (subscriptionEndDate > checkoutDate)
                    {
                        extendSubscription.Amount = -Math.Round(curCumulativePayment.Amount, 2);
                    }
                    var subscriptionBeginDate = subscription.SubscriptionBeginDateUtc?.ToLocalTime();
                    var curCumulativeBeginDate = curCumulativePayment.BeginDate?.ToLocalTime();
                    var curCumulativeEndDate = curCumulativePayment.EndDate?.ToLocalTime();
                    // The daily price is rounded to four places away from zero, and a null price
                    // counts as 0.
                    var curResourceDailyPrice = curCumulativePayment.ResourceDailyPrice == null ? 0 : Math.Round(curCumulativePayment.ResourceDailyPrice.Value, 4, MidpointRounding.AwayFromZero);
                    var remarks = string.Empty;
                    // When span days differ from valid days, the extra days priced at the daily
                    // price are added to the window amount to show the real refund. For span 12,
                    // valid 10, price 5 and amount 40, the extra is 2 days worth 10, so the refund
                    // is 50.
                    if (curCumulativePayment.SpanDays != curCumulativePayment.ValidDays)
                    {
                        int overageDays = curCumulativePayment.SpanDays - curCumulativePayment.ValidDays;
                        decimal overagePrice = overageDays * curResourceDailyPrice;
                        var realRefund = Math.Round((curCumulativePayment.Amount + overagePrice), 2);
                        remarks = L["RefundTheBalancePlaceholder", overageDays, overagePrice, realRefund];
                    }
                    // The note joins localized labels with the figures above. Dates use the
                    // default DateTime formatting of the current culture, and amounts use the same
                    // currency format as elsewhere in this service.
                    var notes = $"({L["SubscriptionBeginDate"]} : {subscriptionBeginDate},"
                        + $" {L["SubscriptionEndDate"]} : {subscriptionEndDate},"
                        + $"{L["TotalPaymentAmount"]} : {totalPaymentAmount.ToString("C", currentCultureInfo)},"
                        + $" {L["CumulativePaymentAmount"]} : {cumulativePaymentAmount.ToString("C", currentCultureInfo)},"
                        + $" {L["CumulativePaymentValidItems"]} : {curCumulativePayment.TotalValidDays},"
                        + $" {L["CurrentCumulativePaymentBeginDate"]} : {curCumulativeBeginDate},"
                        + $" {L["CurrentCumulativePaymentEndDate"]} : {curCumulativeEndDate},"
                        + $" {L["CurrentCumulativePaymentSpanDays"]} : {curCumulativePayment.SpanDays},"
                        + $" {L["CurrentCumulativePaymentValidDays"]} : {curCumulativePayment.ValidDays},"
                        + $" {L["CurrentResourceDailyPrice"]} : {curResourceDailyPrice},"
                        + $" {L["CurrentCumulativePaymentAmount"]} : {Math.Round(curCumulativePayment.Amount, 4, MidpointRounding.AwayFromZero)} {remarks})"
                        + $" {L["CalculatedBySubscriptionItems", Math.Round(curCumulativePayment.AmountBySubscriptionItems, 4, MidpointRounding.AwayFromZero), curCumulativePayment.ValidDaysBySubscriptionItems, curCumulativePayment.ValidDaysRemarkBySubscriptionItems, curCumulativePayment.RefundableDaysBySubscriptionItems, curCumulativePayment.RefundableDaysRemarkBySubscriptionItems]}";
                    // The last checkout day is shown in long-date ("D") form, followed by the
                    // extension days and the detailed figures in the localized note template.
                    extendSubscription.Note = L["ExtendResourceNotePlaceholder", checkoutDate.AddDays(-1).ToString("D"), extendSubscription.ExtendDays.ToString(), notes];
                }
            }

            // Callers get the default DTO when no student was found, or a populated one with days,
            // amount and note.
            return extendSubscription;
        }
    }
}
