/*
 * Serves subscription items to callers: it lists, filters, summarizes and exports them, creates
 * and edits them through SubscriptionItemManager, and expands one subscription payment into many
 * items. BatchCreateAsync turns a payment's date range or session count into new items and matches
 * fixed-duration items against the subscription's existing items by exact StartTime and EndTime.
 * It then inserts the unmatched ones and saves changes to the matched and repriced ones before
 * returning. ConsumeAsync and BulkConsumeAsync mark items consumed; for the Consumed state they
 * also cancel the item whose BelongDate pairs with the consumed item's NegativeBelongDate, publish
 * a consumed event and record observers. UndoConsumeAsync reverses a consumption and publishes its
 * own event. The Excel export needs a token from GetDownloadTokenAsync first, shared through the
 * distributed cache and valid for thirty seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.Caching;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Content;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Settings;
using Zaltavan.EC.Localization;
using Zaltavan.EC.Shared;
using Microsoft.Extensions.Localization;
using Quartz;
using Volo.Abp.Authorization;
using Zaltavan.EC.Permissions;
using Zaltavan.EC.Subscriptions;
using Volo.Abp.Domain.Repositories;
using MiniExcelLibs;
using Volo.Abp.Identity;
using Zaltavan.EC.Resources;
using EasyAbp.FileManagement.Files;
using Volo.Abp.EventBus.Distributed; 
using Volo.Abp.ObjectMapping;
using EasyAbp.Abp.SettingUi;
using EasyAbp.Abp.SettingUi.SettingValues;
using EasyAbp.FileManagement.Options;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Zaltavan.EC.Payments;



namespace Zaltavan.EC.Subscriptions
{
    [RemoteService(IsEnabled = false)]
    [Authorize(ECPermissions.SubscriptionItems.Default)]
    public class SubscriptionItemsAppService : ApplicationService, ISubscriptionItemsAppService
    {
        /// <summary>
        /// Holds short-lived download tokens keyed by the token string itself.
        /// GetDownloadTokenAsync writes an entry and GetListAsExcelFileAsync reads it back, so both
        /// must reach the same distributed cache for an export to succeed.
        /// </summary>
        protected IDistributedCache<SubscriptionItemExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
        protected ISubscriptionItemRepository _subscriptionItemRepository;
        protected SubscriptionItemManager _subscriptionItemManager;
        protected SubscriptionItemObserverManager _subscriptionItemObserverManager;
        protected SubscriptionItemChangeManager _subscriptionItemChangeManager;
        protected ISubscriptionItemObserverRepository _subscriptionItemObserverRepository;
        /// <summary>
        /// Generic repositories for the entities an item points at. BatchCreateAsync loads the
        /// subscription, payment and resource through them, the lookup endpoints page over them,
        /// and the consume and undo paths read the resource to fill event data.
        /// </summary>
        protected IRepository<EC.Subscriptions.Subscription, Guid> _subscriptionRepository;
        protected IRepository<EC.Payments.SubscriptionPayment, Guid> _subscriptionPaymentRepository;
        protected IRepository<EC.Resources.Resource, Guid> _resourceRepository;
        protected IRepository<EC.Resources.ResourceCategory, Guid> _resourceCategoryRepository;
        protected IRepository<EC.Resources.ResourceType, Guid> _resourceTypeRepository;
        /// <summary>
        /// Identity users, read in GetListAsync to attach consumer, creator and last-modifier
        /// details to each listed item.
        /// </summary>
        protected IRepository<IdentityUser, Guid> _appUserRepository;
        /// <summary>
        /// Supplies the unit name put into consumed and undo events when the resource has a
        /// MeasureUnitId; otherwise those events carry an empty string.
        /// </summary>
        protected IMeasureUnitRepository _measureUnitRepository;
        /// <summary>
        /// Used in BatchCreateAsync to obtain the daily price that generated fixed-duration items
        /// are charged at. That price can differ from the resource's listed DailyPrice, which is
        /// kept separately as OriginalPrice.
        /// </summary>
        protected ISubscriptionPaymentManager _subscriptionPaymentManager;
        /// <summary>
        /// Carries SubscriptionItemConsumedEto and SubscriptionItemUndoConsumeEto messages to other
        /// services after a consume or an undo.
        /// </summary>
        protected IDistributedEventBus _distributedEventBus;

        /// <summary>
        /// Only stores the injected services, so each call works from the repositories, managers
        /// and cache alone and keeps no per-call state of its own.
        /// </summary>
        public SubscriptionItemsAppService(ISubscriptionItemRepository subscriptionItemRepository, SubscriptionItemManager subscriptionItemManager, SubscriptionItemObserverManager subscriptionItemObserverManager, SubscriptionItemChangeManager subscriptionItemChangeManager, ISubscriptionItemObserverRepository subscriptionItemObserverRepository, IDistributedCache<SubscriptionItemExcelDownloadTokenCacheItem, string> excelDownloadTokenCache, IRepository<EC.Subscriptions.Subscription, Guid> subscriptionRepository, IRepository<EC.Payments.SubscriptionPayment, Guid> subscriptionPaymentRepository, IRepository<EC.Resources.Resource, Guid> resourceRepository, IRepository<EC.Resources.ResourceCategory, Guid> resourceCategoryRepository, IRepository<EC.Resources.ResourceType, Guid> resourceTypeRepository, IRepository<IdentityUser, Guid> appUserRepository, IMeasureUnitRepository measureUnitRepository, ISubscriptionPaymentManager subscriptionPaymentManager, IDistributedEventBus distributedEventBus)
        {
            _excelDownloadTokenCache = excelDownloadTokenCache;
            _subscriptionItemRepository = subscriptionItemRepository;
            _subscriptionItemManager = subscriptionItemManager;
            _subscriptionItemObserverManager = subscriptionItemObserverManager;
            _subscriptionItemChangeManager = subscriptionItemChangeManager;
            _subscriptionItemObserverRepository = subscriptionItemObserverRepository;
            _subscriptionRepository = subscriptionRepository;
            _subscriptionPaymentRepository = subscriptionPaymentRepository;
            _resourceRepository = resourceRepository;
            _resourceCategoryRepository = resourceCategoryRepository;
            _resourceTypeRepository = resourceTypeRepository;
            _appUserRepository = appUserRepository;
            _measureUnitRepository = measureUnitRepository;
            _subscriptionPaymentManager = subscriptionPaymentManager;
            _distributedEventBus = distributedEventBus;
        }

        /// <summary>
        /// Returns one page of items with their related entities, plus the total count of items
        /// matching the same filters. The count and the page come from two separate repository
        /// queries. TotalCount ignores paging, while Items honours Sorting, MaxResultCount and
        /// SkipCount. After mapping, each DTO gets its date fields converted to local time and its
        /// users looked up one at a time, so a page of n items costs between n and 3n extra user
        /// queries.
        /// </summary>
        public virtual async Task<PagedResultDto<SubscriptionItemWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionItemsInput input)
        {
            if (!input.Sorting.IsNullOrWhiteSpace())
            {
                // Rewrites client-side camelCase sort fields into paths on the SubscriptionItem
                // member of the navigation wrapper the repository sorts, for example "startTime
                // desc" becomes "SubscriptionItem.StartTime desc". String.Replace is ordinal and
                // case-sensitive, so "StartTime" or an unlisted field passes through unchanged. A
                // field that contains a listed name, such as "startTimeStr", is rewritten as well,
                // to "SubscriptionItem.StartTimeStr". A null or whitespace Sorting skips this and
                // reaches the repository unchanged.
                input.Sorting = input.Sorting.Replace("plannedDateTime", "SubscriptionItem.PlannedDateTime").Replace("startTime", "SubscriptionItem.StartTime").Replace("endTime", "SubscriptionItem.EndTime").Replace("consumedDateTime", "SubscriptionItem.ConsumedDateTime").Replace("belongDate", "SubscriptionItem.BelongDate");
            }

            // Counts matching rows with no sorting or paging arguments. This argument list must
            // stay in step with the one on the next call, or TotalCount and the returned page
            // would describe different filters.
            var totalCount = await _subscriptionItemRepository.GetCountAsync(input.FilterText, input.Name, input.ConsumerId, input.State, input.ConsumingMode, input.PlannedDateTimeMin, input.PlannedDateTimeMax, input.ConsumedDateTimeMin, input.ConsumedDateTimeMax, input.RemindTimeSpanMin, input.RemindTimeSpanMax, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.IsAllDayEvent, input.Location, input.Description, input.Group, input.OriginalPriceMin, input.OriginalPriceMax, input.PriceMin, input.PriceMax, input.Title, input.Url, input.StartTimeStr, input.EndTimeStr, input.ClassNames, input.Editable, input.StartEditable, input.DurationEditable, input.ResourceEditable, input.Refundable, input.BelongDateMin, input.BelongDateMax, input.NegativeBelongDateMin, input.NegativeBelongDateMax, input.InitialPriceMin, input.InitialPriceMax, input.AmountMin, input.AmountMax, input.RefundAmountMin, input.RefundAmountMax, input.ConsumedAmountMin, input.ConsumedAmountMax, input.SubscriptionItemType, input.ValidDateMin, input.ValidDateMax, input.SubscriptionId, input.SubscriptionPaymentId, input.ResourceId, input.ResourceCategoryId, input.ResourceTypeId);
            var items = await _subscriptionItemRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ConsumerId, input.State, input.ConsumingMode, input.PlannedDateTimeMin, input.PlannedDateTimeMax, input.ConsumedDateTimeMin, input.ConsumedDateTimeMax, input.RemindTimeSpanMin, input.RemindTimeSpanMax, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.IsAllDayEvent, input.Location, input.Description, input.Group, input.OriginalPriceMin, input.OriginalPriceMax, input.PriceMin, input.PriceMax, input.Title, input.Url, input.StartTimeStr, input.EndTimeStr, input.ClassNames, input.Editable, input.StartEditable, input.DurationEditable, input.ResourceEditable, input.Refundable, input.BelongDateMin, input.BelongDateMax, input.NegativeBelongDateMin, input.NegativeBelongDateMax, input.InitialPriceMin, input.InitialPriceMax, input.AmountMin, input.AmountMax, input.RefundAmountMin, input.RefundAmountMax, input.ConsumedAmountMin, input.ConsumedAmountMax, input.SubscriptionItemType, input.ValidDateMin, input.ValidDateMax, input.SubscriptionId, input.SubscriptionPaymentId, input.ResourceId, input.ResourceCategoryId, input.ResourceTypeId, input.Sorting, input.MaxResultCount, input.SkipCount);

            // The loop below edits these DTOs, not the repository results, so nothing it sets is
            // written back to the database.
            var result = ObjectMapper.Map<List<SubscriptionItemWithNavigationProperties>, List<SubscriptionItemWithNavigationPropertiesDto>>(items);
            
            foreach (var item in result)
            {
                
				// Consumer details are fetched per item with GetAsync, which in ABP throws
				// EntityNotFoundException when the user does not exist, so one missing consumer
				// fails the whole page.
				var consumer = await _appUserRepository.GetAsync(item.SubscriptionItem.ConsumerId);
                item.Consumer = ObjectMapper.Map<IdentityUser, IdentityUserDto>(consumer);

                // Fills the top-level DTO times from the stored values with ToLocalTime, which
                // uses the server's time zone and treats an Unspecified kind as UTC. Nulls stay
                // null through the ?. operator, and the nested SubscriptionItem keeps its stored
                // values.
                item.PlannedDateTime = item.SubscriptionItem.PlannedDateTime?.ToLocalTime();
                item.StartTime = item.SubscriptionItem.StartTime?.ToLocalTime();
                item.EndTime = item.SubscriptionItem.EndTime?.ToLocalTime();
                item.BelongDate = item.SubscriptionItem.BelongDate?.ToLocalTime();

                // These two are assigned only when the source is set, so a null source leaves the
                // DTO field untouched instead of clearing it.
                if (item.SubscriptionItem.ConsumedDateTime != null)
                {
                    item.ConsumedDateTime = item.SubscriptionItem.ConsumedDateTime?.ToLocalTime();
                }
                if (item.SubscriptionItem.NegativeBelongDate != null)
                {
                    item.NegativeBelongDate = item.SubscriptionItem.NegativeBelongDate?.ToLocalTime();
                }

                // Creator and modifier are optional audit ids. Each present id costs one more user
                // query, and an id whose user no longer exists makes GetAsync throw, just as for
                // the consumer.
                if (item.SubscriptionItem.CreatorId.HasValue)
                {
                    var creator = await _appUserRepository.GetAsync(item.SubscriptionItem.CreatorId.Value);
                    item.SubscriptionItem.Creator = ObjectMapper.Map<IdentityUser, IdentityUserDto>(creator);
                }

                if (item.SubscriptionItem.LastModifierId.HasValue)
                {
                    var modifier = await _appUserRepository.GetAsync(item.SubscriptionItem.LastModifierId.Value);
                    item.SubscriptionItem.Modifier = ObjectMapper.Map<IdentityUser, IdentityUserDto>(modifier);
                }

				
            }


            // TotalCount comes from the unpaged count, so a client can derive the number of pages
            // as TotalCount divided by MaxResultCount, rounded up; for example, 45 items at 20 per
            // page give 3 pages.
            return new PagedResultDto<SubscriptionItemWithNavigationPropertiesDto>
            {
                TotalCount = totalCount,
                Items = result
            };
        }


        /// <summary>
        /// Aggregates counts and money totals over every item matching the list filters in one pass
        /// over the loaded rows. An item can land in several buckets at once: a consumed,
        /// refundable item with Amount 50 adds to TotalItems, TotalValidItems, RefundableItems,
        /// RefundableAmount, ConsumedItems and ConsumedWithAmountItems. The Consumed, Pending,
        /// Refunded, Voided and Canceled buckets exclude each other because each tests one State
        /// value. Confirmed items can count as valid but fall into no state bucket.
        /// </summary>
        public virtual async Task<SubscriptionItemSummaryDto> GetSummaryAsync(GetSubscriptionItemsInput input)
        {
            // Amount sums the money of valid items. TotalValidItems and CumulativeValidItems are
            // raised together at the same three places, so within one call they end up equal.
            decimal amount = 0;

            int totalItems = 0;
            int totalValidItems = 0;
            int cumulativeValidItems = 0;
            int refundableItems = 0;
            decimal refundableAmount = 0;
            int consumedItems = 0;
            int consumedWithZeroAmountItems = 0;
            int consumedWithAmountItems = 0;
            decimal consumedAmount = 0;
            int pendingItems = 0;
            int pendingWithZeroAmountItems = 0;
            int pendingWithAmountItems = 0;
            decimal pendingAmount = 0;
            int refundedItems = 0;
            decimal refundedAmount = 0;
            int voidedItems = 0;
            decimal voidedAmount = 0;
            int canceledItems = 0;
            decimal canceledAmount = 0;

            // Lifts the page size to int.MaxValue so the summary covers every matching row instead
            // of one page. The caller's input object is changed in place. SkipCount is still
            // passed through, so a nonzero skip drops leading rows from the totals.
            input.MaxResultCount = int.MaxValue;
            // Within the using block the repository does not attach loaded entities to change
            // tracking; this method only reads them, so large result sets avoid the tracking cost.
            using (_subscriptionItemRepository.DisableTracking())
            {
                var itemsWithNavigationProperties = await _subscriptionItemRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ConsumerId, input.State, input.ConsumingMode, input.PlannedDateTimeMin, input.PlannedDateTimeMax, input.ConsumedDateTimeMin, input.ConsumedDateTimeMax, input.RemindTimeSpanMin, input.RemindTimeSpanMax, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.IsAllDayEvent, input.Location, input.Description, input.Group, input.OriginalPriceMin, input.OriginalPriceMax, input.PriceMin, input.PriceMax, input.Title, input.Url, input.StartTimeStr, input.EndTimeStr, input.ClassNames, input.Editable, input.StartEditable, input.DurationEditable, input.ResourceEditable, input.Refundable, input.BelongDateMin, input.BelongDateMax, input.NegativeBelongDateMin, input.NegativeBelongDateMax, input.InitialPriceMin, input.InitialPriceMax, input.AmountMin, input.AmountMax, input.RefundAmountMin, input.RefundAmountMax, input.ConsumedAmountMin, input.ConsumedAmountMax, input.SubscriptionItemType, input.ValidDateMin, input.ValidDateMax, input.SubscriptionId, input.SubscriptionPaymentId, input.ResourceId, input.ResourceCategoryId, input.ResourceTypeId, input.Sorting, input.MaxResultCount, input.SkipCount);

                var items = ObjectMapper.Map<List<SubscriptionItemWithNavigationProperties>, List<SubscriptionItemWithNavigationPropertiesDto>>(itemsWithNavigationProperties);

                foreach(var item in items)
                {
                    totalItems += 1;

                    // Validity applies only to Pending, Confirmed or Consumed items. A positive
                    // Amount makes the item valid and adds that Amount. A zero or null Amount
                    // makes it valid only when NegativeBelongDate is set, and then adds Price
                    // instead, with null Price as 0. Negative amounts never count. Example: a
                    // Pending item with Amount 0, Price 40 and a NegativeBelongDate adds 1 to both
                    // valid counters and 40 to Amount; without a NegativeBelongDate it adds
                    // nothing.
                    if (item.SubscriptionItem.Amount != null)
                    {
                        if (item.SubscriptionItem.Amount > 0)
                        {
                            if (item.SubscriptionItem.State == SubscriptionItemStatus.Pending || item.SubscriptionItem.State == SubscriptionItemStatus.Confirmed || item.SubscriptionItem.State == SubscriptionItemStatus.Consumed)
                            {
                                totalValidItems += 1;
                                cumulativeValidItems += 1;

                                amount += item.SubscriptionItem.Amount.Value;
                            }
                        }

                        // Zero-Amount items are what BatchCreateAsync generates for a payment with
                        // zero ActualAmount. Their daily value sits in Price, which is why Price
                        // is summed here rather than Amount.
                        if (item.SubscriptionItem.Amount == 0)
                        {
                            if (item.SubscriptionItem.NegativeBelongDate != null)
                            {
                                if (item.SubscriptionItem.State == SubscriptionItemStatus.Pending || item.SubscriptionItem.State == SubscriptionItemStatus.Confirmed || item.SubscriptionItem.State == SubscriptionItemStatus.Consumed)
                                {
                                    totalValidItems += 1;
                                    cumulativeValidItems += 1;

                                    amount += item.SubscriptionItem.Price ?? 0;
                                }
                            }
                        }
                    }

                    // Null Amount gets the same treatment as zero. This check sits outside the
                    // block above because every lifted comparison there is false for null.
                    if (item.SubscriptionItem.Amount == null)
                    {
                        if (item.SubscriptionItem.NegativeBelongDate != null)
                        {
                            if (item.SubscriptionItem.State == SubscriptionItemStatus.Pending || item.SubscriptionItem.State == SubscriptionItemStatus.Confirmed || item.SubscriptionItem.State == SubscriptionItemStatus.Consumed)
                            {
                                totalValidItems += 1;
                                cumulativeValidItems += 1;

                                amount += item.SubscriptionItem.Price ?? 0;
                            }
                        }
                    }

                    // Refundable items are counted regardless of State, and their sum treats a
                    // null Amount as 0. So a refundable item with a null or zero Amount raises the
                    // count but not the amount.
                    if (item.SubscriptionItem.Refundable)
                    {
                        refundableItems += 1;
                        refundableAmount += item.SubscriptionItem.Amount ?? 0;
                    }

                    // Consumed items are split by Amount: zero and positive each have a counter,
                    // while null or negative Amount only reaches ConsumedItems. ConsumedAmount
                    // sums the separately stored ConsumedAmount field, not Amount.
                    // BatchCreateAsync, for instance, stores Price there for consumed items that
                    // have a NegativeBelongDate.
                    if (item.SubscriptionItem.State == SubscriptionItemStatus.Consumed)
                    {
                        consumedItems += 1;

                        if (item.SubscriptionItem.Amount != null)
                        {
                            if (item.SubscriptionItem.Amount == 0)
                            {
                                consumedWithZeroAmountItems += 1;
                            }
                            else if (item.SubscriptionItem.Amount > 0)
                            {
                                consumedWithAmountItems += 1;
                            }
                        }

                        consumedAmount += item.SubscriptionItem.ConsumedAmount ?? 0;
                    }

                    // Pending items use the same zero/positive split as consumed ones, so a null
                    // or negative Amount only reaches PendingItems.
                    if (item.SubscriptionItem.State == SubscriptionItemStatus.Pending)
                    {
                        pendingItems += 1;

                        if (item.SubscriptionItem.Amount != null)
                        {
                            if (item.SubscriptionItem.Amount == 0)
                            {
                                pendingWithZeroAmountItems += 1;
                            }
                            else if (item.SubscriptionItem.Amount > 0)
                            {
                                pendingWithAmountItems += 1;
                            }
                        }

                        // PendingAmount adds Amount, then also adds Price when Amount is null or
                        // zero and NegativeBelongDate is set. Example: Amount null, Price 30 and a
                        // NegativeBelongDate give 0 + 30 = 30. Amount 25 gives 25 with no Price
                        // added, whatever NegativeBelongDate holds.
                        pendingAmount += item.SubscriptionItem.Amount ?? 0;
                        if (item.SubscriptionItem.Amount == null || item.SubscriptionItem.Amount == 0)
                        {
                            if (item.SubscriptionItem.NegativeBelongDate != null)
                            {
                                pendingAmount += item.SubscriptionItem.Price ?? 0;
                            }
                        }
                    }

                    // Refunded items are summed by RefundAmount. BatchCreateAsync sets
                    // RefundAmount to the positive daily price while Amount becomes its negative,
                    // so this total is positive for items refunded there.
                    if (item.SubscriptionItem.State == SubscriptionItemStatus.Refunded)
                    {
                        refundedItems += 1;

                        refundedAmount += item.SubscriptionItem.RefundAmount ?? 0;
                    }

                    // Voided and canceled totals sum Amount. The voiding and canceling paths in
                    // this class set Amount to null, so items they produced raise the count but
                    // add 0 to the amount.
                    if (item.SubscriptionItem.State == SubscriptionItemStatus.Voided)
                    {
                        voidedItems += 1;

                        voidedAmount += item.SubscriptionItem.Amount ?? 0;
                    }

                    if (item.SubscriptionItem.State == SubscriptionItemStatus.Canceled)
                    {
                        canceledItems += 1;

                        canceledAmount += item.SubscriptionItem.Amount ?? 0;
                    }
                }
            }

            return new SubscriptionItemSummaryDto
            {
                Amount = amount,

                TotalItems = totalItems,
                TotalValidItems = totalValidItems,
                CumulativeValidItems = cumulativeValidItems,
                RefundableItems = refundableItems,
                RefundableAmount = refundableAmount,

                ConsumedItems = consumedItems,
                ConsumedWithAmountItems = consumedWithAmountItems,
                ConsumedWithZeroAmountItems = consumedWithZeroAmountItems,
                ConsumedAmount = consumedAmount,

                PendingItems = pendingItems,
                PendingWithAmountItems = pendingWithAmountItems,
                PendingWithZeroAmountItems = pendingWithZeroAmountItems,
                PendingAmount = pendingAmount,

                RefundedItems = refundedItems,
                RefundedAmount = refundedAmount,

                VoidedItems = voidedItems,
                VoidedAmount = voidedAmount,

                CanceledItems = canceledItems,
                CanceledAmount = canceledAmount,
            };
        }


        /// <summary>
        /// Returns one item with its related entities. Unlike GetListAsync, this method does no
        /// local-time conversion and no user lookups of its own, so the DTO shows times as stored.
        /// </summary>
        public virtual async Task<SubscriptionItemWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
        {   
            return ObjectMapper.Map<SubscriptionItemWithNavigationProperties, SubscriptionItemWithNavigationPropertiesDto>
                (await _subscriptionItemRepository.GetWithNavigationPropertiesAsync(id));
        }

        /// <summary>
        /// Plain single-item read; in ABP the repository's GetAsync raises EntityNotFoundException
        /// for an unknown id, and that reaches the caller unchanged.
        /// </summary>
        public virtual async Task<SubscriptionItemDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<SubscriptionItem, SubscriptionItemDto>(await _subscriptionItemRepository.GetAsync(id));
        }

        /// <summary>
        /// Feeds a subscription picker. It filters by a substring of Name when Filter has
        /// non-whitespace text, pages the result, and maps the rows to LookupDto entries. The four
        /// lookups below follow the same steps against their own entity.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync(LookupRequestDto input)
        {
            // The Name != null guard keeps rows without a name out of a filtered result. With a
            // blank Filter, WhereIf adds no condition and every row is eligible. Contains is
            // translated by the query provider, so whether matching ignores case depends on that
            // provider.
            var query = (await _subscriptionRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Name != null &&
                         x.Name.Contains(input.Filter));

            // PageBy applies SkipCount and then MaxResultCount to the filtered query, and only
            // that page is materialised asynchronously.
            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<EC.Subscriptions.Subscription>();
            // Counts the filtered, unpaged query, so TotalCount is the number of matches across
            // all pages; this count runs synchronously, unlike the page fetch above.
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<EC.Subscriptions.Subscription>, List<LookupDto<Guid>>>(lookupData)
            };
        }
        /// <summary>
        /// Same lookup steps as for subscriptions, but the filter matches inside Description, which
        /// is also the text the Excel export prints for a payment.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionPaymentLookupAsync(LookupRequestDto input)
        {
            var query = (await _subscriptionPaymentRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Description != null &&
                         x.Description.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<EC.Payments.SubscriptionPayment>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<EC.Payments.SubscriptionPayment>, List<LookupDto<Guid>>>(lookupData)
            };
        }
        /// <summary>
        /// Resource lookup filtered on Name, with the same paging and unpaged TotalCount as the
        /// subscription lookup.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetResourceLookupAsync(LookupRequestDto input)
        {
            var query = (await _resourceRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Name != null &&
                         x.Name.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<EC.Resources.Resource>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<EC.Resources.Resource>, List<LookupDto<Guid>>>(lookupData)
            };
        }
        /// <summary>
        /// Resource category lookup filtered on Name; a null Name is excluded only when a filter is
        /// given.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetResourceCategoryLookupAsync(LookupRequestDto input)
        {
            var query = (await _resourceCategoryRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Name != null &&
                         x.Name.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<EC.Resources.ResourceCategory>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<EC.Resources.ResourceCategory>, List<LookupDto<Guid>>>(lookupData)
            };
        }
        /// <summary>
        /// Resource type lookup filtered on Name, following the same pattern as the other lookups.
        /// </summary>
        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetResourceTypeLookupAsync(LookupRequestDto input)
        {
            var query = (await _resourceTypeRepository.GetQueryableAsync())
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Name != null &&
                         x.Name.Contains(input.Filter));

            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<EC.Resources.ResourceType>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<EC.Resources.ResourceType>, List<LookupDto<Guid>>>(lookupData)
            };
        }

        /// <summary>
        /// Needs the Delete permission on top of the class default. Only the item row goes through
        /// the repository here; no related observers or change records are touched by this method.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionItems.Delete)]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _subscriptionItemRepository.DeleteAsync(id);
        }

        [Authorize(ECPermissions.SubscriptionItems.Create)]
        public virtual async Task<SubscriptionItemDto> CreateAsync(SubscriptionItemCreateDto input)
        {
            // Rejects a missing subscription before reaching the manager. The default Guid value
            // counts as missing and gets a localized required-field message naming Subscription.
            if (input.SubscriptionId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["Subscription"]]);
            }

            // Passes each field on to SubscriptionItemManager.CreateAsync, which builds and stores
            // the entity. The arguments are positional, so their order must match the manager's
            // parameter list exactly.
            var subscriptionItem = await _subscriptionItemManager.CreateAsync(
			input.SubscriptionId, input.SubscriptionPaymentId, input.ResourceId, input.ResourceCategoryId, input.ResourceTypeId, input.ConsumerId, input.State, input.ConsumingMode, input.RemindTimeSpan, input.IsAllDayEvent, input.Editable, input.StartEditable, input.DurationEditable, input.ResourceEditable, input.Refundable, input.SubscriptionItemType, input.Name, input.PlannedDateTime, input.ConsumedDateTime, input.StartTime, input.EndTime, input.Location, input.Description, input.Group, input.OriginalPrice, input.Price, input.Title, input.Url, input.StartTimeStr, input.EndTimeStr, input.ClassNames, input.BelongDate, input.NegativeBelongDate, input.InitialPrice, input.Amount, input.RefundAmount, input.ConsumedAmount, input.ValidDate			);

            return ObjectMapper.Map<SubscriptionItem, SubscriptionItemDto>(subscriptionItem);
        }

        /// <summary>
        /// Generates the items a subscription payment pays for and reconciles them with the
        /// subscription's existing items. A fixed-duration subscription gets one all-day item per
        /// day of the payment's resource date range, and a session subscription gets one item per
        /// session. Nothing is generated unless SubscriptionPaymentId holds a non-default value.
        /// Inserts and updates are saved immediately.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionItems.Create)]
        public virtual async Task<int> BatchCreateAsync(SubscriptionItemBatchCreateDto input)
        {
            if (input.SubscriptionId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["Subscription"]]);
            }

            // subscriptionItems holds every generated item. insertingSubscriptionItems holds
            // generated items with no existing match, and intersectSubscriptionItems holds those
            // that do match. updatingSubscriptionItems holds existing entities changed along the
            // way and can list one entity more than once when several rules touch it.
            var subscriptionItems = new List<SubscriptionItem>();
            var insertingSubscriptionItems = new List<SubscriptionItem>();
            var updatingSubscriptionItems = new List<SubscriptionItem>();
            var intersectSubscriptionItems = new List<SubscriptionItem>();

            if (input.SubscriptionPaymentId != null)
            {
                if (input.SubscriptionPaymentId.Value != default)
                {
                    // Loads every existing item of the subscription, whatever its payment or
                    // state, as the set new items are matched against. These entities are modified
                    // in place below and saved through UpdateManyAsync at the end.
                    var existingSubscriptionItems = await (await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.SubscriptionId == input.SubscriptionId).ToDynamicListAsync<SubscriptionItem>();
                    // GetAsync throws when the payment, subscription or resource is missing, so
                    // the method stops before generating or saving anything.
                    var subscriptionPayment = await _subscriptionPaymentRepository.GetAsync(input.SubscriptionPaymentId.Value);
                    var subscription = await _subscriptionRepository.GetAsync(input.SubscriptionId);
                    var resource = await _resourceRepository.GetAsync(subscription.ResourceId);
                    // On fixed-duration items OriginalPrice records the resource's list
                    // DailyPrice, while Price, InitialPrice and Amount use resourceDailyPrice from
                    // the payment manager.
                    var originalPrice = resource.DailyPrice;

                    // The cumulative payment amount is requested for the current tenant and this
                    // subscription with the last two arguments null, and only its
                    // ResourceDailyPrice is used.
                    var resourceDailyPrice = (await _subscriptionPaymentManager.GetSubscriptionCurrentCumulativePaymentAmountAsync(CurrentTenant.Id, subscription.Id, null, null)).ResourceDailyPrice;

                    // Fixed-duration payments fall into four cases by the sign of ActualAmount and
                    // the direction of the resource dates: positive with End after Begin, zero
                    // with End after Begin, zero with End before Begin, and negative with End
                    // before Begin. Any other combination, such as a positive amount with End
                    // before Begin or with equal dates, generates nothing and changes nothing.
                    if (subscription.SubscriptionType == SubscriptionType.FixedDuration)
                    {
                        if (subscriptionPayment != null)
                        {
                            // Both resource dates must be present; without them a fixed-duration
                            // subscription gets no items from this payment.
                            if (subscriptionPayment.ResourceBeginDateUtc != null && subscriptionPayment.ResourceEndDateUtc != null)
                            {
                                // Paid forward range: one Pending item per day, with Amount and
                                // Price both set to the daily price.
                                if (subscriptionPayment.ActualAmount > 0)
                                {
                                    if (subscriptionPayment.ResourceEndDateUtc > subscriptionPayment.ResourceBeginDateUtc)
                                    {
                                        // Walks day by day from ResourceBeginDateUtc and includes
                                        // each day whose start is at or before ResourceEndDateUtc.
                                        // Example: Begin at midnight on day D and End at noon on
                                        // day D+2 give three items, starting D, D+1 and D+2; End
                                        // at midnight on D+2 gives the same three.
                                        DateTime index = subscriptionPayment.ResourceBeginDateUtc.Value;
                                        while (index.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) <= 0)
                                        {
                                            // Each item spans from index to one second before the
                                            // next day, so the exact StartTime/EndTime match below
                                            // only pairs it with an existing item built the same
                                            // way. Name and title append the local calendar date
                                            // of index as yyyy-MM-dd, while the stored times stay
                                            // as the payment gave them. PlannedDateTime,
                                            // BelongDate and ValidDate all equal index.
                                            var subscriptionItem = new SubscriptionItem(
                                                GuidGenerator.Create(),
                                                subscription.Id,
                                                subscriptionPayment.Id,
                                                resource.Id,
                                                resource.ResourceCategoryId,
                                                resource.ResourceTypeId,
                                                subscription.AppUserId,
                                                SubscriptionItemStatus.Pending,
                                                SubscriptionConsumingMode.AllDay,
                                                0,
                                                true,
                                                true,
                                                true,
                                                true,
                                                true,
                                                subscriptionPayment.Refundable,
                                                SubscriptionItemType.Regular,
                                                string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                index,
                                                null,
                                                startTime: index,
                                                endTime: index.AddDays(1).AddSeconds(-1),
                                                null,
                                                null,
                                                null,
                                                originalPrice: originalPrice,
                                                price: resourceDailyPrice,
                                                title: string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                null,
                                                null,
                                                null,
                                                null,
                                                belongDate: index,
                                                null,
                                                initialPrice: resourceDailyPrice,
                                                amount: resourceDailyPrice,
                                                refundAmount: null,
                                                consumedAmount: null,
                                                validDate: index
                                            );

                                            subscriptionItems.Add(subscriptionItem);

                                            index = index.AddDays(1);
                                        }

                                        // Splits generated items. One whose StartTime and EndTime
                                        // both equal those of some existing item goes to the
                                        // intersect list and is not inserted, because the existing
                                        // row is reused instead; the rest are inserted. No other
                                        // field takes part, so an existing item from another
                                        // payment or in another state on the same day still counts
                                        // as a match.
                                        foreach (var subscriptionItem in subscriptionItems)
                                        {
                                            if (existingSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                intersectSubscriptionItems.Add(subscriptionItem);
                                            }
                                            else
                                            {
                                                insertingSubscriptionItems.Add(subscriptionItem);
                                            }
                                        }

                                        // Reconciles each existing item in up to three steps.
                                        // First, reuse it if a generated item has its exact times;
                                        // otherwise refresh its price if that differs. Then,
                                        // independently, auto-consume it if it is still pending
                                        // after its EndTime.
                                        foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                        {
                                            if (intersectSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                // Reused items take over this payment and are reset
                                                // to Pending with fresh prices, wiping any earlier
                                                // consumption. The auto-consume step below then
                                                // consumes them again if their day is already over.
                                                existingSubscriptionItem.SubscriptionPaymentId = subscriptionPayment.Id;
                                                existingSubscriptionItem.OriginalPrice = originalPrice;
                                                existingSubscriptionItem.Price = resourceDailyPrice;
                                                existingSubscriptionItem.Amount = resourceDailyPrice;
                                                existingSubscriptionItem.State = SubscriptionItemStatus.Pending;
                                                existingSubscriptionItem.ConsumedDateTime = null;
                                                existingSubscriptionItem.ConsumedAmount = null;

                                                updatingSubscriptionItems.Add(existingSubscriptionItem);
                                            }
                                            else
                                            {
                                                // Unmatched items get the new daily price only when
                                                // their Price differs. Amount follows the price only
                                                // when it already holds a nonzero value, so
                                                // zero-Amount and null-Amount items keep their
                                                // Amount. Example: Price 30, Amount 30 and a new
                                                // daily price of 35 give Price 35 and Amount 35;
                                                // Price 30 with Amount 0 gives Price 35 and Amount
                                                // 0.
                                                if (existingSubscriptionItem.Price != resourceDailyPrice)
                                                {
                                                    existingSubscriptionItem.Price = resourceDailyPrice;
                                                    if (existingSubscriptionItem.Amount != null)
                                                    {
                                                        if (existingSubscriptionItem.Amount != 0)
                                                        {
                                                            existingSubscriptionItem.Amount = resourceDailyPrice;
                                                        }
                                                    }
                                                    // A consumed item with a ConsumedDateTime gets
                                                    // ConsumedAmount recalculated from the updated
                                                    // values. It takes Amount normally, or Price when
                                                    // the item has a NegativeBelongDate, so a consumed
                                                    // zero-Amount day still records its value.
                                                    if (existingSubscriptionItem.State == SubscriptionItemStatus.Consumed)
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

                                            // Runs after the reuse and price steps, so an item
                                            // reset to Pending above is caught here too. The
                                            // stored EndTime is compared with the clock's current
                                            // time converted to UTC. Example: a day that ended at
                                            // 23:59:59 yesterday becomes Consumed with
                                            // ConsumedDateTime equal to that EndTime, loses
                                            // Refundable, and records Amount as ConsumedAmount, or
                                            // Price when NegativeBelongDate is set.
                                            if (existingSubscriptionItem.State == SubscriptionItemStatus.Pending)
                                            {
                                                if (existingSubscriptionItem.ConsumedDateTime == null)
                                                {
                                                    if (existingSubscriptionItem.EndTime != null && existingSubscriptionItem.EndTime < Clock.Now.ToUniversalTime())
                                                    {
                                                        existingSubscriptionItem.State = SubscriptionItemStatus.Consumed;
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
                                            }
                                        }
                                        
                                        // Cancels each existing item whose BelongDate equals the
                                        // NegativeBelongDate of a generated item, clearing its
                                        // Amount and consumption fields. This loop runs after the
                                        // one above, so it overrides any changes made to the same
                                        // item there in this call.
                                        foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                        {
                                            if (subscriptionItems.Any(x =>
                                            {
                                                if (x.NegativeBelongDate == existingSubscriptionItem.BelongDate)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                existingSubscriptionItem.State = SubscriptionItemStatus.Canceled;
                                                existingSubscriptionItem.Amount = null;
                                                existingSubscriptionItem.ConsumedAmount = null;
                                                existingSubscriptionItem.ConsumedDateTime = null;

                                                updatingSubscriptionItems.Add(existingSubscriptionItem);
                                            }
                                        }
                                    }
                                }

                                // Free forward range: the same daily items, but with Amount 0 and
                                // Price still the daily price. Summaries therefore see their value
                                // through Price rather than Amount, as GetSummaryAsync shows.
                                if (subscriptionPayment.ActualAmount == 0)
                                {
                                    if (subscriptionPayment.ResourceEndDateUtc > subscriptionPayment.ResourceBeginDateUtc)
                                    {
                                        DateTime index = subscriptionPayment.ResourceBeginDateUtc.Value;
                                        while (index.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) <= 0)
                                        {
                                            var subscriptionItem = new SubscriptionItem(
                                                GuidGenerator.Create(),
                                                subscription.Id,
                                                subscriptionPayment.Id,
                                                resource.Id,
                                                resource.ResourceCategoryId,
                                                resource.ResourceTypeId,
                                                subscription.AppUserId,
                                                SubscriptionItemStatus.Pending,
                                                SubscriptionConsumingMode.AllDay,
                                                0,
                                                true,
                                                true,
                                                true,
                                                true,
                                                true,
                                                subscriptionPayment.Refundable,
                                                SubscriptionItemType.Regular,
                                                string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                index,
                                                null,
                                                startTime: index,
                                                endTime: index.AddDays(1).AddSeconds(-1),
                                                null,
                                                null,
                                                null,
                                                originalPrice: originalPrice,
                                                price: resourceDailyPrice,
                                                title: string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                null,
                                                null,
                                                null,
                                                null,
                                                belongDate: index,
                                                null,
                                                initialPrice: resourceDailyPrice,
                                                amount: 0,
                                                refundAmount: null,
                                                consumedAmount: null,
                                                validDate: index
                                            );

                                            subscriptionItems.Add(subscriptionItem);

                                            index = index.AddDays(1);
                                        }
                                        // When the payment also has a negative range, its days are
                                        // attached in order as NegativeBelongDate: the i-th day of
                                        // the negative range goes to the i-th generated item.
                                        // Example: five generated days with a two-day negative
                                        // range starting on day N give the first item N and the
                                        // second N+1, while the other three keep null. The
                                        // negative range may hold at most as many days as were
                                        // generated, since indexing past the list's end throws
                                        // ArgumentOutOfRangeException.
                                        if (subscriptionPayment.NegativeResourceBeginDateUtc != null)
                                        {
                                            if (subscriptionPayment.NegativeResourceEndDateUtc != null)
                                            {
                                                var itemIndex = 0;
                                                index = subscriptionPayment.NegativeResourceBeginDateUtc.Value;
                                                while (index.CompareTo(subscriptionPayment.NegativeResourceEndDateUtc.Value) <= 0)
                                                {
                                                    subscriptionItems[itemIndex].NegativeBelongDate = index;

                                                    itemIndex++;
                                                    index = index.AddDays(1);
                                                }
                                            }
                                        }

                                        // Matching and reconciliation below repeat the paid branch
                                        // step for step, except that reused existing items get
                                        // Amount 0 instead of the daily price.
                                        foreach (var subscriptionItem in subscriptionItems)
                                        {
                                            if (existingSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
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
                                            if (intersectSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                existingSubscriptionItem.SubscriptionPaymentId = subscriptionPayment.Id;
                                                existingSubscriptionItem.OriginalPrice = originalPrice;
                                                existingSubscriptionItem.Price = resourceDailyPrice;
                                                existingSubscriptionItem.Amount = 0;
                                                existingSubscriptionItem.State = SubscriptionItemStatus.Pending;
                                                existingSubscriptionItem.ConsumedDateTime = null;
                                                existingSubscriptionItem.ConsumedAmount = null;

                                                updatingSubscriptionItems.Add(existingSubscriptionItem);
                                            }
                                            else
                                            {
                                                if (existingSubscriptionItem.Price != resourceDailyPrice)
                                                {
                                                    existingSubscriptionItem.Price = resourceDailyPrice;
                                                    if (existingSubscriptionItem.Amount != null)
                                                    {
                                                        if (existingSubscriptionItem.Amount != 0)
                                                        {
                                                            existingSubscriptionItem.Amount = resourceDailyPrice;
                                                        }
                                                    }
                                                    if (existingSubscriptionItem.State == SubscriptionItemStatus.Consumed)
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

                                            if (existingSubscriptionItem.State == SubscriptionItemStatus.Pending)
                                            {
                                                if (existingSubscriptionItem.ConsumedDateTime == null)
                                                {
                                                    if (existingSubscriptionItem.EndTime != null && existingSubscriptionItem.EndTime < Clock.Now.ToUniversalTime())
                                                    {
                                                        existingSubscriptionItem.State = SubscriptionItemStatus.Consumed;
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
                                            }
                                        }

                                        // The generated items here can carry NegativeBelongDate
                                        // values, so this loop cancels the existing items on the
                                        // days paired with this free range.
                                        foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                        {
                                            if (subscriptionItems.Any(x =>
                                            {
                                                if (x.NegativeBelongDate == existingSubscriptionItem.BelongDate)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                existingSubscriptionItem.State = SubscriptionItemStatus.Canceled;
                                                existingSubscriptionItem.Amount = null;
                                                existingSubscriptionItem.ConsumedAmount = null;
                                                existingSubscriptionItem.ConsumedDateTime = null;

                                                updatingSubscriptionItems.Add(existingSubscriptionItem);
                                            }
                                        }
                                    }
                                }

                                if (subscriptionPayment.ActualAmount == 0)
                                {
                                    // Free reverse range: ResourceBeginDateUtc is the later date,
                                    // and the walk steps backwards to ResourceEndDateUtc
                                    // inclusive. Example: Begin on day D+2 and End on day D give
                                    // items for D+2, D+1 and D, in that order.
                                    if (subscriptionPayment.ResourceEndDateUtc < subscriptionPayment.ResourceBeginDateUtc)
                                    {
                                        DateTime index = subscriptionPayment.ResourceBeginDateUtc.Value;
                                        while (index.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) >= 0)
                                        {
                                            var subscriptionItem = new SubscriptionItem(
                                                GuidGenerator.Create(),
                                                subscription.Id,
                                                subscriptionPayment.Id,
                                                resource.Id,
                                                resource.ResourceCategoryId,
                                                resource.ResourceTypeId,
                                                subscription.AppUserId,
                                                SubscriptionItemStatus.Pending,
                                                SubscriptionConsumingMode.AllDay,
                                                0,
                                                true,
                                                true,
                                                true,
                                                true,
                                                true,
                                                subscriptionPayment.Refundable,
                                                SubscriptionItemType.Regular,
                                                string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                index,
                                                null,
                                                startTime: index,
                                                endTime: index.AddDays(1).AddSeconds(-1),
                                                null,
                                                null,
                                                null,
                                                originalPrice: originalPrice,
                                                price: resourceDailyPrice,
                                                title: string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                null,
                                                null,
                                                null,
                                                null,
                                                belongDate: index,
                                                null,
                                                initialPrice: resourceDailyPrice,
                                                amount: 0,
                                                refundAmount: null,
                                                consumedAmount: null,
                                                validDate: index
                                            );

                                            subscriptionItems.Add(subscriptionItem);

                                            index = index.AddDays(-1);
                                        }
                                        if (subscriptionPayment.NegativeResourceBeginDateUtc != null)
                                        {
                                            if (subscriptionPayment.NegativeResourceEndDateUtc != null)
                                            {
                                                // The negative range is walked from its end date
                                                // backwards, so the latest negative day pairs with
                                                // the first generated item, which is also the latest
                                                // day. Example: a negative range from N to N+1 gives
                                                // the D+2 item N+1 and the D+1 item N.
                                                var itemIndex = 0;
                                                index = subscriptionPayment.NegativeResourceEndDateUtc.Value;
                                                while (index.CompareTo(subscriptionPayment.NegativeResourceBeginDateUtc.Value) >= 0)
                                                {
                                                    subscriptionItems[itemIndex].NegativeBelongDate = index;

                                                    itemIndex++;
                                                    index = index.AddDays(-1);
                                                }
                                            }
                                        }

                                        foreach (var subscriptionItem in subscriptionItems)
                                        {
                                            if (existingSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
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
                                            if (intersectSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                // Unlike the forward branches, an existing item
                                                // matching a day of a reverse free range is voided.
                                                // It takes this payment's id, loses its Amount and
                                                // consumption, and is not set back to Pending. The
                                                // price refresh and auto-consume steps still run for
                                                // unmatched items as in the other branches.
                                                existingSubscriptionItem.SubscriptionPaymentId = subscriptionPayment.Id;
                                                existingSubscriptionItem.OriginalPrice = originalPrice;
                                                existingSubscriptionItem.Price = resourceDailyPrice;
                                                existingSubscriptionItem.Amount = null;
                                                existingSubscriptionItem.State = SubscriptionItemStatus.Voided;
                                                existingSubscriptionItem.ConsumedDateTime = null;
                                                existingSubscriptionItem.ConsumedAmount = null;

                                                updatingSubscriptionItems.Add(existingSubscriptionItem);
                                            }
                                            else
                                            {
                                                if (existingSubscriptionItem.Price != resourceDailyPrice)
                                                {
                                                    existingSubscriptionItem.Price = resourceDailyPrice;
                                                    if (existingSubscriptionItem.Amount != null)
                                                    {
                                                        if (existingSubscriptionItem.Amount != 0)
                                                        {
                                                            existingSubscriptionItem.Amount = resourceDailyPrice;
                                                        }
                                                    }
                                                    if (existingSubscriptionItem.State == SubscriptionItemStatus.Consumed)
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

                                            if (existingSubscriptionItem.State == SubscriptionItemStatus.Pending)
                                            {
                                                if (existingSubscriptionItem.ConsumedDateTime == null)
                                                {
                                                    if (existingSubscriptionItem.EndTime != null && existingSubscriptionItem.EndTime < Clock.Now.ToUniversalTime())
                                                    {
                                                        existingSubscriptionItem.State = SubscriptionItemStatus.Consumed;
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
                                            }
                                        }

                                        foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                        {
                                            if (subscriptionItems.Any(x =>
                                            {
                                                if (x.NegativeBelongDate == existingSubscriptionItem.BelongDate)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                existingSubscriptionItem.State = SubscriptionItemStatus.Canceled;
                                                existingSubscriptionItem.Amount = null;
                                                existingSubscriptionItem.ConsumedAmount = null;
                                                existingSubscriptionItem.ConsumedDateTime = null;

                                                updatingSubscriptionItems.Add(existingSubscriptionItem);
                                            }
                                        }
                                    }
                                }

                                if (subscriptionPayment.ActualAmount < 0)
                                {
                                    // Negative payment over a reverse range: the generated items
                                    // carry Amount equal to minus the daily price. Only days with
                                    // no existing item are inserted; existing days are handled as
                                    // refunds below. This branch has no price refresh,
                                    // auto-consume or negative-date pairing step.
                                    if (subscriptionPayment.ResourceEndDateUtc < subscriptionPayment.ResourceBeginDateUtc)
                                    {
                                        DateTime index = subscriptionPayment.ResourceBeginDateUtc.Value;
                                        while (index.CompareTo(subscriptionPayment.ResourceEndDateUtc.Value) >= 0)
                                        {
                                            var subscriptionItem = new SubscriptionItem(
                                                GuidGenerator.Create(),
                                                subscription.Id,
                                                subscriptionPayment.Id,
                                                resource.Id,
                                                resource.ResourceCategoryId,
                                                resource.ResourceTypeId,
                                                subscription.AppUserId,
                                                SubscriptionItemStatus.Pending,
                                                SubscriptionConsumingMode.AllDay,
                                                0,
                                                true,
                                                true,
                                                true,
                                                true,
                                                true,
                                                subscriptionPayment.Refundable,
                                                SubscriptionItemType.Regular,
                                                string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                index,
                                                null,
                                                startTime: index,
                                                endTime: index.AddDays(1).AddSeconds(-1),
                                                null,
                                                null,
                                                null,
                                                originalPrice: originalPrice,
                                                price: resourceDailyPrice,
                                                title: string.Format("{0}-{1}", subscription.Name, index.ToLocalTime().Date.ToString("yyyy-MM-dd")),
                                                null,
                                                null,
                                                null,
                                                null,
                                                belongDate: index,
                                                null,
                                                initialPrice: resourceDailyPrice,
                                                amount: -resourceDailyPrice,
                                                refundAmount: null,
                                                consumedAmount: null,
                                                validDate: index
                                            );

                                            subscriptionItems.Add(subscriptionItem);

                                            index = index.AddDays(-1);
                                        }

                                        foreach (var subscriptionItem in subscriptionItems)
                                        {
                                            if (existingSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == subscriptionItem.StartTime && x.EndTime == subscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                intersectSubscriptionItems.Add(subscriptionItem);
                                            }
                                            else
                                            {
                                                insertingSubscriptionItems.Add(subscriptionItem);
                                            }
                                        }

                                        // An existing item is refunded only when its times match a
                                        // generated day, it is still Refundable, and its Price is
                                        // zero or more. A null Price fails the >= test, since
                                        // lifted comparisons with null are false. A refund at
                                        // daily price P sets Amount to -P and RefundAmount to P,
                                        // for example -35 and 35, and makes the item
                                        // non-refundable. Running the same payment again therefore
                                        // leaves it alone.
                                        foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                        {
                                            if (intersectSubscriptionItems.Any(x =>
                                            {
                                                if (x.StartTime == existingSubscriptionItem.StartTime && x.EndTime == existingSubscriptionItem.EndTime)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }) && existingSubscriptionItem.Refundable)
                                            {
                                                if (existingSubscriptionItem.Price >= 0)
                                                {
                                                    existingSubscriptionItem.SubscriptionPaymentId = subscriptionPayment.Id;
                                                    existingSubscriptionItem.OriginalPrice = originalPrice;
                                                    existingSubscriptionItem.Price = resourceDailyPrice;
                                                    existingSubscriptionItem.Amount = -resourceDailyPrice;
                                                    existingSubscriptionItem.State = SubscriptionItemStatus.Refunded;
                                                    existingSubscriptionItem.RefundAmount = resourceDailyPrice;
                                                    existingSubscriptionItem.Refundable = false;
                                                    existingSubscriptionItem.ConsumedAmount = null;

                                                    updatingSubscriptionItems.Add(existingSubscriptionItem);
                                                }
                                            }
                                        }

                                        // Cancels existing items whose BelongDate equals the
                                        // NegativeBelongDate of a generated item; unlike the other
                                        // branches, this loop looks only at the generated items
                                        // that matched an existing day.
                                        foreach (var existingSubscriptionItem in existingSubscriptionItems)
                                        {
                                            if (intersectSubscriptionItems.Any(x =>
                                            {
                                                if (x.NegativeBelongDate == existingSubscriptionItem.BelongDate)
                                                {
                                                    return true;
                                                }
                                                return false;
                                            }))
                                            {
                                                existingSubscriptionItem.State = SubscriptionItemStatus.Canceled;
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
                    }
                    else if (subscription.SubscriptionType == SubscriptionType.Session)
                    {
                        // Session subscriptions start from the resource's HourlyPrice as the base
                        // per-session price. When both Price and PriceAllowedResourceQuantity are
                        // set, Price divided by PriceAllowedResourceQuantity replaces it. Example:
                        // Price 1000 for 10 sessions gives 100 per session.
                        var hourlyPrice = resource.HourlyPrice;

                        if (resource.Price != null && resource.PriceAllowedResourceQuantity != null)
                        {
                            hourlyPrice = resource.Price / resource.PriceAllowedResourceQuantity;
                        }
                        decimal? price = hourlyPrice;

                        // The charged price starts at that base. It changes only when the resource
                        // has a Price, the payment's ActualAmount differs from it, and
                        // SubscriptionCount is positive; it then becomes ActualAmount /
                        // SubscriptionCount rounded to four decimals with the default to-even
                        // rule. Example: resource Price 1000, ActualAmount 900 and
                        // SubscriptionCount 10 give 90, while OriginalPrice and InitialPrice stay
                        // at 100.
                        if (resource.Price != null)
                        {
                            if (subscriptionPayment.ActualAmount != resource.Price)
                            {
                                if (subscriptionPayment.SubscriptionCount > 0)
                                {
                                    price = Math.Round(subscriptionPayment.ActualAmount / subscriptionPayment.SubscriptionCount.Value, 4);
                                }
                            }
                        }

                        // Items are generated only when the payment's SubscriptionCount is
                        // positive and the subscription has a Count.
                        if (subscriptionPayment.SubscriptionCount != null)
                        {
                            if (subscriptionPayment.SubscriptionCount > 0)
                            {
                                if (subscription.Count != null)
                                {
                                    var subscriptionItemType = SubscriptionItemType.Regular;
                                    // A payment whose ActualAmount or Amount is zero produces
                                    // ExchangeableSession items instead of Regular ones.
                                    if (subscriptionPayment.ActualAmount == 0 || subscriptionPayment.Amount == 0)
                                    {
                                        subscriptionItemType = SubscriptionItemType.ExchangeableSession;
                                    }

                                    // Numbers this payment's sessions as the last
                                    // SubscriptionCount positions of the subscription's Count, so
                                    // for any positive Count the loop makes exactly
                                    // SubscriptionCount items. Example: Count 12 and
                                    // SubscriptionCount 4 start at index 8 and create sessions
                                    // named 9 to 12. When Count is zero or less, index stays 0 and
                                    // the loop creates nothing.
                                    int index = 0;
                                    int subscriptionItemCount = subscription.Count.Value;
                                    if (subscription.Count != null)
                                    {
                                        if (subscription.Count > 0)
                                        {
                                            index = subscription.Count.Value - subscriptionPayment.SubscriptionCount.Value;
                                        }
                                    }
                                    for (int i = index; i < subscriptionItemCount; i++)
                                    {
                                        // Session items carry no times, dates or BelongDate. Their
                                        // times arrive later, when a consume call passes StartTime
                                        // and EndTime to the manager.
                                        var subscriptionItem = new SubscriptionItem(
                                            GuidGenerator.Create(),
                                            subscription.Id,
                                            subscriptionPayment.Id,
                                            resource.Id,
                                            resource.ResourceCategoryId,
                                            resource.ResourceTypeId,
                                            subscription.AppUserId,
                                            SubscriptionItemStatus.Pending,
                                            SubscriptionConsumingMode.Session,
                                            0,
                                            true,
                                            true,
                                            true,
                                            true,
                                            true,
                                            subscriptionPayment.Refundable,
                                            subscriptionItemType,
                                            string.Format("{0}-{1}", subscription.Name, i + 1),
                                            null,
                                            null,
                                            startTime: null,
                                            endTime: null,
                                            null,
                                            null,
                                            null,
                                            originalPrice: hourlyPrice,
                                            price: price,
                                            title: string.Format("{0}-{1}", subscription.Name, i + 1),
                                            null,
                                            null,
                                            null,
                                            null,
                                            belongDate: null,
                                            null,
                                            initialPrice: hourlyPrice,
                                            amount: price,
                                            refundAmount: null,
                                            consumedAmount: null,
                                            validDate: null
                                        );

                                        subscriptionItems.Add(subscriptionItem);
                                    }
                                }
                            }
                        }

                        // Session items skip the matching against existing items and are all
                        // inserted, so a second call for the same payment adds another set.
                        // IsExistingAsync reports whether the payment already has items.
                        foreach(var subscriptionItem in subscriptionItems)
                        {
                            insertingSubscriptionItems.Add(subscriptionItem);
                        }
                    }

                    // Persistence happens only after the branches have filled the lists, and an
                    // empty list skips its call. The true argument asks the repository to save at
                    // once instead of at the end of the unit of work.
                    if (insertingSubscriptionItems.Count > 0)
                    {
                        await this._subscriptionItemRepository.InsertManyAsync(insertingSubscriptionItems, true);
                    }
                    if (updatingSubscriptionItems.Count > 0)
                    {
                        await this._subscriptionItemRepository.UpdateManyAsync(updatingSubscriptionItems, true);
                    }
                }
            }

            // Reports how many items were generated, including matched ones that were reused
            // rather than inserted. It returns 0 when no payment id was given or no branch
            // applied.
            return subscriptionItems.Count;
        }

        /// <summary>
        /// Returns true when at least one item has both the given SubscriptionId and
        /// SubscriptionPaymentId; the check is a database count, so no rows are loaded.
        /// </summary>
        public virtual async Task<bool> IsExistingAsync(SubscriptionItemExistingDto input)
        {
            var isExisting = false;

            var queryable = (await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.SubscriptionId == input.SubscriptionId && x.SubscriptionPaymentId == input.SubscriptionPaymentId);
            var count = await AsyncExecuter.CountAsync(queryable);

            if (count > 0)
            {
                isExisting = true; 
            }

            return isExisting;
        }


        [Authorize(ECPermissions.SubscriptionItems.Edit)]
        public virtual async Task<SubscriptionItemDto> UpdateAsync(Guid id, SubscriptionItemUpdateDto input)
        {
            // Same subscription check as CreateAsync. The client's ConcurrencyStamp travels with
            // the other fields to SubscriptionItemManager.UpdateAsync, again as positional
            // arguments that must match its parameter order.
            if (input.SubscriptionId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["Subscription"]]);
            }

            var subscriptionItem = await _subscriptionItemManager.UpdateAsync(
            id,
            input.SubscriptionId, input.SubscriptionPaymentId, input.ResourceId, input.ResourceCategoryId, input.ResourceTypeId, input.ConsumerId, input.State, input.ConsumingMode, input.RemindTimeSpan, input.IsAllDayEvent, input.Editable, input.StartEditable, input.DurationEditable, input.ResourceEditable, input.Refundable, input.SubscriptionItemType, input.Name, input.PlannedDateTime, input.ConsumedDateTime, input.StartTime, input.EndTime, input.Location, input.Description, input.Group, input.OriginalPrice, input.Price, input.Title, input.Url, input.StartTimeStr, input.EndTimeStr, input.ClassNames, input.BelongDate, input.NegativeBelongDate, input.InitialPrice, input.Amount, input.RefundAmount, input.ConsumedAmount, input.ValidDate, input.ConcurrencyStamp
            );
            return ObjectMapper.Map<SubscriptionItem, SubscriptionItemDto>(subscriptionItem);
        }

        /// <summary>
        /// Applies one set of values to several items named by a comma-separated id string.
        /// Example: two ids with Price null and Amount 20 set Amount 20 on both items and keep
        /// their prices. State, ConsumingMode, IsAllDayEvent and Refundable are overwritten on
        /// both.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionItems.Edit)]
        public virtual async Task<int> BulkUpdateAsync(string ids, SubscriptionItemBulkUpdateDto input)
        {
            var updatedCount = 0;

            var subscriptionItemIds = Array.Empty<string>();
            if (!string.IsNullOrWhiteSpace(ids))
            {
                // Splits on commas without trimming or dropping empty entries. Each piece goes to
                // Guid.Parse, which throws FormatException for text that is not a GUID, such as
                // the empty piece left by a trailing comma.
                subscriptionItemIds = ids.Split(",");
            }

            var subscriptionItems = new List<SubscriptionItem>();
            if (subscriptionItemIds.Length > 0)
            {
                for (var i = 0; i < subscriptionItemIds.Length; i++)
                {
                    // Items are loaded and changed one at a time. A missing id makes GetAsync
                    // throw before anything is saved, because UpdateManyAsync runs after the loop.
                    var subscriptionItem = await _subscriptionItemRepository.GetAsync(Guid.Parse(subscriptionItemIds[i]));

                    // State and ConsumingMode are set with no transition checks, no consumed event
                    // and no observer records, unlike ConsumeAsync.
                    subscriptionItem.State = input.State;
                    subscriptionItem.ConsumingMode = input.ConsumingMode;
                    // Optional inputs are applied only when set, so a bulk edit cannot clear
                    // RemindTimeSpan, Location, Group or any money field; blank strings count as
                    // not set.
                    if (input.RemindTimeSpan.HasValue)
                    {
                        subscriptionItem.RemindTimeSpan = input.RemindTimeSpan.Value;
                    }
                    subscriptionItem.IsAllDayEvent = input.IsAllDayEvent;
                    if (!string.IsNullOrWhiteSpace(input.Location))
                    {
                        subscriptionItem.Location = input.Location;
                    }
                    if (!string.IsNullOrWhiteSpace(input.Group))
                    {
                        subscriptionItem.Group = input.Group;
                    }
                    if (input.OriginalPrice != null)
                    {
                        subscriptionItem.OriginalPrice = input.OriginalPrice;
                    }
                    if (input.Price != null)
                    {
                        subscriptionItem.Price = input.Price;
                    }
                    if (input.InitialPrice != null)
                    {
                        subscriptionItem.InitialPrice = input.InitialPrice;
                    }
                    if (input.Amount != null)
                    {
                        subscriptionItem.Amount = input.Amount;
                    }
                    // Refundable is a plain bool and is applied as given, with no way to leave the
                    // stored value unchanged.
                    subscriptionItem.Refundable = input.Refundable;
                    if (input.RefundAmount != null)
                    {
                        subscriptionItem.RefundAmount = input.RefundAmount;
                    }
                    if (input.ConsumedAmount != null)
                    {
                        subscriptionItem.ConsumedAmount = input.ConsumedAmount;
                    }

                    subscriptionItems.Add(subscriptionItem);
                }


                // Saves the batch in one call without the autoSave flag BatchCreateAsync uses, so
                // the changes are written when the surrounding unit of work completes.
                await _subscriptionItemRepository.UpdateManyAsync(subscriptionItems);

                // The count is the number of ids parsed, so a repeated id counts twice.
                updatedCount = subscriptionItemIds.Length;
            }

            return updatedCount;
        }

        /// <summary>
        /// Picks the next item to consume for a subscription: the earliest-created item still
        /// Pending or Confirmed.
        /// </summary>
        public virtual async Task<SubscriptionItemDto> GetConsumingSubscriptionItemAsync(Guid subscriptionId)
        {
            var subscriptionItemQueryable = (await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.SubscriptionId == subscriptionId && (x.State == SubscriptionItemStatus.Pending || x.State == SubscriptionItemStatus.Confirmed)).OrderBy(x => x.CreationTime);
            var subscriptionItem = await AsyncExecuter.FirstOrDefaultAsync(subscriptionItemQueryable);
            
            if (subscriptionItem != null)
            {
                return ObjectMapper.Map<SubscriptionItem, SubscriptionItemDto>(subscriptionItem);
            }
            // Null, not an exception, signals that the subscription has no pending or confirmed
            // item left.
            return null;
        }

        /// <summary>
        /// Consumes one item. When the new state is Consumed, it also cancels the paired
        /// negative-day item, publishes SubscriptionItemConsumedEto and records the supplied
        /// observers. Any other target state goes through the manager only, with no event and no
        /// observers. The false argument is the flag that BulkConsumeAsync sets to true.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionItems.Edit)]
        public virtual async Task<SubscriptionItemDto> ConsumeAsync(Guid id, SubscriptionItemConsumeDto input)
        {
            var subscriptionItem = await _subscriptionItemManager.ConsumeAsync(id, input.State, input.ConsumingMode, false, input.Location, input.Description, input.StartTime, input.EndTime, input.ConsumedDateTime, input.OriginalPrice, input.Price);

            if (input.State == SubscriptionItemStatus.Consumed)
            {
                if (subscriptionItem.NegativeBelongDate != null)
                {
                    // The pair is the first item in the same subscription whose BelongDate equals
                    // this item's NegativeBelongDate. It is canceled with its money and
                    // consumption cleared, as BatchCreateAsync does with such pairs, and only one
                    // item is canceled even if several share that date.
                    var relatedSubscriptionItem = await AsyncExecuter.FirstOrDefaultAsync((await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.SubscriptionId == subscriptionItem.SubscriptionId && x.BelongDate == subscriptionItem.NegativeBelongDate));
                    if (relatedSubscriptionItem != null)
                    {
                        relatedSubscriptionItem.State = SubscriptionItemStatus.Canceled;
                        relatedSubscriptionItem.Amount = null;
                        relatedSubscriptionItem.ConsumedAmount = null;
                        relatedSubscriptionItem.ConsumedDateTime = null;

                        await _subscriptionItemRepository.UpdateAsync(relatedSubscriptionItem);
                    }
                }

                // Reloads the item with navigation properties to reach its Subscription, which
                // must be present because its ResourceId is read directly on the next lines.
                var subscriptionItemWithNavigationProperties = await _subscriptionItemRepository.GetWithNavigationPropertiesAsync(subscriptionItem.Id);
                var subscription = subscriptionItemWithNavigationProperties.Subscription;
                var resource = await _resourceRepository.GetAsync(subscriptionItemWithNavigationProperties.Subscription.ResourceId);
                
                // MeasureUnit defaults to the empty string and takes the linked unit's Name when
                // the resource has one.
                var measureUnit = string.Empty;
                if (resource != null)
                {
                    if (resource.MeasureUnitId != null)
                    {
                        measureUnit = (await _measureUnitRepository.GetAsync(resource.MeasureUnitId.Value)).Name;
                    }
                }

                // The true argument is onUnitOfWorkComplete, so the event is sent only after the
                // unit of work commits, and a failed save sends nothing. StartTime!.Value and
                // EndTime!.Value require the consumed item to have both times set, or .Value
                // throws InvalidOperationException. RemainingCount is computed as the loaded
                // subscription's RemainingCount minus one, so 5 becomes 4.
                await _distributedEventBus.PublishAsync(
                new SubscriptionItemConsumedEto
                {
                    TenantId = subscriptionItem.TenantId,
                    SubscriptionId = subscriptionItem.SubscriptionId,
                    SubscriptionItemId = subscriptionItem.Id,
                    ConsumerId = subscriptionItem.ConsumerId,
                    ResourceName = resource?.DisplayName,
                    SubscriptionType = subscription.SubscriptionType,
                    State = subscriptionItem.State,
                    ConsumingMode = subscriptionItem.ConsumingMode,
                    StartTime = subscriptionItem.StartTime!.Value,
                    EndTime = subscriptionItem.EndTime!.Value,
                    ConsumedDateTime = subscriptionItem.ConsumedDateTime,
                    Location = subscriptionItem.Location,
                    Description = subscriptionItem.Description,
                    OriginalPrice = subscriptionItem.OriginalPrice,
                    Price = subscriptionItem.Price,
                    ConsumedCount = 1,
                    RemainingCount = subscription.RemainingCount - 1,
                    MeasureUnit = measureUnit,
                    IsSendSms = input.IsSendSms
                }
                ,true);

                // Observer records are written only for the Consumed state and need a non-null
                // entry, an ObserverId and an input ConsumedDateTime; entries failing any of these
                // are skipped silently.
                if (input.Observers.Count > 0)
                {
                    var subscriptionItemObservers = new List<SubscriptionItemObserver>();
                    foreach(var observer in input.Observers)
                    {
                        if (observer != null)
                        {
                            if (observer.ObserverId != null)
                            {
                                if (input.ConsumedDateTime != null)
                                {
                                    var observerId = observer.ObserverId.Value;
                                    var consumingTime = input.ConsumedDateTime.Value;
                                    var isPrincipal = false;
                                    var isAssistant = false;
                                    // Role flags come from case-insensitive substring tests, so a
                                    // role such as "Principal Assistant" sets both flags, while a
                                    // null or empty role sets neither.
                                    if (!string.IsNullOrEmpty(observer.ObserverRole))
                                    {
                                        isPrincipal = observer.ObserverRole.Contains("principal", StringComparison.OrdinalIgnoreCase);
                                        isAssistant = observer.ObserverRole.Contains("assistant", StringComparison.OrdinalIgnoreCase);
                                    }
                                    var commissionByPercentage = false;
                                    // CommissionByPercentage is true when CommissionMode contains
                                    // "commissionbypercentage" in any letter case, for example
                                    // "CommissionByPercentage".
                                    if (!string.IsNullOrEmpty(observer.CommissionMode))
                                    {
                                        commissionByPercentage = observer.CommissionMode.Contains("commissionbypercentage", StringComparison.OrdinalIgnoreCase);
                                    }

                                    // Each record links the observer to this item and its
                                    // consumer, payment, subscription and resource. Its start and
                                    // end times come from the input, not from the consumed item.
                                    var subscriptionItemObserver = new SubscriptionItemObserver(
                                        GuidGenerator.Create(), 
                                        subscriptionItem.Id, 
                                        observerId, 
                                        consumingTime, 
                                        isPrincipal, 
                                        isAssistant, 
                                        subscriptionItem.ConsumerId, 
                                        commissionByPercentage, 
                                        input.StartTime, 
                                        input.EndTime, 
                                        observer.Commission,
                                        subscriptionItemWithNavigationProperties.SubscriptionItem.SubscriptionPaymentId,
                                        subscription.Id,
                                        resource?.Id
                                    );

                                    subscriptionItemObservers.Add(subscriptionItemObserver);
                                }
                            }
                        }
                    }
                    // Inserted in one call after the loop, even when every observer was skipped
                    // and the list is empty.
                    await _subscriptionItemObserverRepository.InsertManyAsync(subscriptionItemObservers);
                }
            }

            return ObjectMapper.Map<SubscriptionItem, SubscriptionItemDto>(subscriptionItem);
        }

        /// <summary>
        /// Consumes several items with the same input values and observers. Each id follows
        /// ConsumeAsync's steps, except that the manager gets true as its flag and observer records
        /// for all ids go into one list inserted at the end. Example: three ids and two valid
        /// observers give six observer records. An id that fails to parse or consume throws and
        /// stops the loop before later ids are reached.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionItems.Edit)]
        public virtual async Task<int> BulkConsumeAsync(SubscriptionItemBulkConsumeDto input)
        {
            var consumedCount = 0;

            var subscriptionItemObservers = new List<SubscriptionItemObserver>();
            if (input.Ids.Count > 0)
            {
                foreach (var idStr in input.Ids)
                {
                    // Guid.Parse throws FormatException on a malformed id.
                    var id = Guid.Parse(idStr);

                    var subscriptionItem = await _subscriptionItemManager.ConsumeAsync(id, input.State, input.ConsumingMode, true, input.Location, input.Description, input.StartTime, input.EndTime, input.ConsumedDateTime, input.OriginalPrice, input.Price);

                    if (input.State == SubscriptionItemStatus.Consumed)
                    {
                        if (subscriptionItem.NegativeBelongDate != null)
                        {
                            var relatedSubscriptionItem = await AsyncExecuter.FirstOrDefaultAsync((await _subscriptionItemRepository.GetQueryableAsync()).Where(x => x.SubscriptionId == subscriptionItem.SubscriptionId && x.BelongDate == subscriptionItem.NegativeBelongDate));
                            if (relatedSubscriptionItem != null)
                            {
                                relatedSubscriptionItem.State = SubscriptionItemStatus.Canceled;
                                relatedSubscriptionItem.Amount = null;
                                relatedSubscriptionItem.ConsumedAmount = null;
                                relatedSubscriptionItem.ConsumedDateTime = null;

                                await _subscriptionItemRepository.UpdateAsync(relatedSubscriptionItem);
                            }
                        }

                        var subscriptionItemWithNavigationProperties = await _subscriptionItemRepository.GetWithNavigationPropertiesAsync(subscriptionItem.Id);
                        var subscription = subscriptionItemWithNavigationProperties.Subscription;
                        var resource = await _resourceRepository.GetAsync(subscriptionItemWithNavigationProperties.Subscription.ResourceId);
                        
                        var measureUnit = string.Empty;
                        if (resource != null)
                        {
                            if (resource.MeasureUnitId != null)
                            {
                                measureUnit = (await _measureUnitRepository.GetAsync(resource.MeasureUnitId.Value)).Name;
                            }
                        }

                        // One consumed event per consumed item, with the same onUnitOfWorkComplete
                        // behaviour and non-null time requirement as in ConsumeAsync;
                        // RemainingCount is one below the value loaded for that item's
                        // subscription.
                        await _distributedEventBus.PublishAsync(
                        new SubscriptionItemConsumedEto
                        {
                            TenantId = subscriptionItem.TenantId,
                            SubscriptionId = subscriptionItem.SubscriptionId,
                            SubscriptionItemId = subscriptionItem.Id,
                            ConsumerId = subscriptionItem.ConsumerId,
                            ResourceName = resource?.DisplayName,
                            SubscriptionType = subscription.SubscriptionType,
                            State = subscriptionItem.State,
                            ConsumingMode = subscriptionItem.ConsumingMode,
                            StartTime = subscriptionItem.StartTime!.Value,
                            EndTime = subscriptionItem.EndTime!.Value,
                            ConsumedDateTime = subscriptionItem.ConsumedDateTime,
                            Location = subscriptionItem.Location,
                            Description = subscriptionItem.Description,
                            OriginalPrice = subscriptionItem.OriginalPrice,
                            Price = subscriptionItem.Price,
                            ConsumedCount = 1,
                            RemainingCount = subscription.RemainingCount - 1,
                            MeasureUnit = measureUnit,
                            IsSendSms = input.IsSendSms
                        }
                        ,true);

                        if (input.Observers.Count > 0)
                        {
                            foreach (var observer in input.Observers)
                            {
                                if (observer != null)
                                {
                                    if (observer.ObserverId != null)
                                    {
                                        if (input.ConsumedDateTime != null)
                                        {
                                            var observerId = observer.ObserverId.Value;
                                            var consumingTime = input.ConsumedDateTime.Value;
                                            var isPrincipal = false;
                                            var isAssistant = false;
                                            if (!string.IsNullOrEmpty(observer.ObserverRole))
                                            {
                                                isPrincipal = observer.ObserverRole.Contains("principal", StringComparison.OrdinalIgnoreCase);
                                                isAssistant = observer.ObserverRole.Contains("assistant", StringComparison.OrdinalIgnoreCase);
                                            }
                                            var commissionByPercentage = false;
                                            if (!string.IsNullOrEmpty(observer.CommissionMode))
                                            {
                                                commissionByPercentage = observer.CommissionMode.Contains("commissionbypercentage", StringComparison.OrdinalIgnoreCase);
                                            }

                                            var subscriptionItemObserver = new SubscriptionItemObserver(
                                                GuidGenerator.Create(), 
                                                subscriptionItem.Id, 
                                                observerId, 
                                                consumingTime, 
                                                isPrincipal, 
                                                isAssistant, 
                                                subscriptionItem.ConsumerId, 
                                                commissionByPercentage, 
                                                input.StartTime, 
                                                input.EndTime, 
                                                observer.Commission,
                                                subscriptionItemWithNavigationProperties.SubscriptionItem.SubscriptionPaymentId,
                                                subscription.Id,
                                                resource?.Id
                                            );

                                            subscriptionItemObservers.Add(subscriptionItemObserver);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs whenever Ids is non-empty, even if no observer record was built.
                await _subscriptionItemObserverRepository.InsertManyAsync(subscriptionItemObservers);

                // Returns the number of ids requested; a failure on any id throws before this
                // line, so reaching it means every id went through the loop.
                consumedCount = input.Ids.Count;
            }

            return consumedCount;
        }
        
        /// <summary>
        /// Returns an item to Pending, logs an UndoConsumed change and publishes
        /// SubscriptionItemUndoConsumeEto. The item updated is the one named by id;
        /// input.SubscriptionItemId is what the check below validates and what the change record
        /// refers to.
        /// </summary>
        [Authorize(ECPermissions.SubscriptionItems.Edit)]
        public virtual async Task<SubscriptionItemDto> UndoConsumeAsync(Guid id, SubscriptionItemUndoConsumeDto input)
        {
            // Rejects the default Guid with a localized required-field message naming
            // SubscriptionItem.
            if (input.SubscriptionItemId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["SubscriptionItem"]]);
            }
            
            var subscriptionItem = await _subscriptionItemRepository.GetAsync(id);

            // Captures the consumption time before it is cleared, for the event below; an item
            // with no ConsumedDateTime reports the server's local current time instead.
            var previousConsumedDateTime = subscriptionItem.ConsumedDateTime ?? DateTime.Now;
            // Clears consumption and the item's times and makes it refundable again; this runs for
            // an item in any state.
            subscriptionItem.State = SubscriptionItemStatus.Pending;
            subscriptionItem.ConsumedDateTime = null;
            subscriptionItem.ConsumedAmount = null;
            subscriptionItem.StartTime = null;
            subscriptionItem.EndTime = null;
            subscriptionItem.Refundable = true;

            await _subscriptionItemRepository.UpdateAsync(subscriptionItem);

    
            // The change record stamps DateTime.Now, the server's local time, and keeps
            // PlannedDateTime as the planned time with no replanned time; the event reuses its
            // ChangedTime.
            var subscriptionItemChange = await _subscriptionItemChangeManager.CreateAsync(
                input.SubscriptionItemId,
                DateTime.Now,
                SubscriptionItemStatus.Pending,
                SubscriptionItemChangeReason.UndoConsumed,
                subscriptionItem.PlannedDateTime,
                null,
                input.Remark
            );

            var subscriptionItemWithNavigationProperties = await _subscriptionItemRepository.GetWithNavigationPropertiesAsync(subscriptionItem.Id);
            var subscription = subscriptionItemWithNavigationProperties.Subscription;
            
            var resource = await _resourceRepository.GetAsync(subscriptionItemWithNavigationProperties.Subscription.ResourceId);
            
            var measureUnit = string.Empty;
            if (resource != null)
            {
                if (resource.MeasureUnitId != null)
                {
                    measureUnit = (await _measureUnitRepository.GetAsync(resource.MeasureUnitId.Value)).Name;
                }
            }

            // Sent with onUnitOfWorkComplete true like the consumed event. StartTime and EndTime
            // are null here because they were just cleared, while ConsumedDateTime carries the
            // captured value. RemainingCount is the loaded subscription value plus one, the mirror
            // of the minus one in ConsumeAsync.
            await _distributedEventBus.PublishAsync(
            new SubscriptionItemUndoConsumeEto
            {
                TenantId = subscriptionItem.TenantId,
                SubscriptionId = subscriptionItem.SubscriptionId,
                SubscriptionItemId = subscriptionItem.Id,
                ConsumerId = subscriptionItem.ConsumerId,
                ResourceName = resource?.DisplayName,
                SubscriptionType = subscription.SubscriptionType,
                State = subscriptionItem.State,
                ChangeReason = SubscriptionItemChangeReason.UndoConsumed,
                ChangedTime = subscriptionItemChange.ChangedTime,
                PlannedTime = subscriptionItem.PlannedDateTime,
                ReplannedTime = null,
                ConsumedDateTime = previousConsumedDateTime,
                StartTime = subscriptionItem.StartTime,
                EndTime = subscriptionItem.EndTime,
                Location = subscriptionItem.Location,
                Description = subscriptionItem.Description,
                Remark = input.Remark,
                OriginalPrice = subscriptionItem.OriginalPrice,
                Price = subscriptionItem.Price,
                ConsumedCount = 1,
                UndoConsumeCount = 1,
                RemainingCount = subscription.RemainingCount + 1,
                MeasureUnit = measureUnit,
                IsSendSms = input.IsSendSms
            }
            ,true);

            return ObjectMapper.Map<SubscriptionItem, SubscriptionItemDto>(subscriptionItem);
        }

        /// <summary>
        /// Anonymous endpoint whose access rests on a token issued by GetDownloadTokenAsync. It
        /// reuses the list filters but passes no sorting or paging, so the file holds every
        /// matching row. Times are written as stored, without the local-time conversion
        /// GetListAsync applies.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionItemExcelDownloadDto input)
        {
            // Looks the entry up by the token value and also compares the cached Token with the
            // request. A missing or expired entry yields AbpAuthorizationException. The entry is
            // not removed here, so the same token serves repeated downloads until it expires.
            var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            var items = await _subscriptionItemRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.Name, input.ConsumerId, input.State, input.ConsumingMode, input.PlannedDateTimeMin, input.PlannedDateTimeMax, input.ConsumedDateTimeMin, input.ConsumedDateTimeMax, input.RemindTimeSpanMin, input.RemindTimeSpanMax, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.IsAllDayEvent, input.Location, input.Description, input.Group, input.OriginalPriceMin, input.OriginalPriceMax, input.PriceMin, input.PriceMax, input.Title, input.Url, input.StartTimeStr, input.EndTimeStr, input.ClassNames, input.Editable, input.StartEditable, input.DurationEditable, input.ResourceEditable, input.Refundable, input.BelongDateMin, input.BelongDateMax, input.NegativeBelongDateMin, input.NegativeBelongDateMax, input.InitialPriceMin, input.InitialPriceMax, input.AmountMin, input.AmountMax, input.RefundAmountMin, input.RefundAmountMax, input.ConsumedAmountMin, input.ConsumedAmountMax, input.SubscriptionItemType, input.ValidDateMin, input.ValidDateMax, input.SubscriptionId, input.SubscriptionPaymentId, input.ResourceId, input.ResourceCategoryId, input.ResourceTypeId);
            var memoryStream = new MemoryStream();
            // MiniExcel writes one row per item into an XLSX sheet named Sheet1, with these
            // anonymous-type properties as columns. Related entities appear by Name, or by
            // Description for the payment. A missing navigation yields null through ?., and
            // ConsumerId is written as the raw id.
            await memoryStream.SaveAsAsync(items.Select(item => new
            { 
                Name = item.SubscriptionItem.Name, 
                ConsumerId = item.SubscriptionItem.ConsumerId, 
                State = item.SubscriptionItem.State,
                ConsumingMode = item.SubscriptionItem.ConsumingMode,
                PlannedDateTime = item.SubscriptionItem.PlannedDateTime,
                ConsumedDateTime = item.SubscriptionItem.ConsumedDateTime,
                RemindTimeSpan = item.SubscriptionItem.RemindTimeSpan,
                StartTime = item.SubscriptionItem.StartTime,
                EndTime = item.SubscriptionItem.EndTime,
                IsAllDayEvent = item.SubscriptionItem.IsAllDayEvent,
                Location = item.SubscriptionItem.Location,
                Description = item.SubscriptionItem.Description,
                Group = item.SubscriptionItem.Group,
                OriginalPrice = item.SubscriptionItem.OriginalPrice,
                Price = item.SubscriptionItem.Price,
                Title = item.SubscriptionItem.Title,
                Url = item.SubscriptionItem.Url,
                StartTimeStr = item.SubscriptionItem.StartTimeStr,
                EndTimeStr = item.SubscriptionItem.EndTimeStr,
                ClassNames = item.SubscriptionItem.ClassNames,
                Editable = item.SubscriptionItem.Editable,
                StartEditable = item.SubscriptionItem.StartEditable,
                DurationEditable = item.SubscriptionItem.DurationEditable,
                ResourceEditable = item.SubscriptionItem.ResourceEditable,
                Refundable = item.SubscriptionItem.Refundable,
                BelongDate = item.SubscriptionItem.BelongDate,
                NegativeBelongDate = item.SubscriptionItem.NegativeBelongDate,
                InitialPrice = item.SubscriptionItem.InitialPrice,
                Amount = item.SubscriptionItem.Amount,
                RefundAmount = item.SubscriptionItem.RefundAmount,
                ConsumedAmount = item.SubscriptionItem.ConsumedAmount,
                SubscriptionItemType = item.SubscriptionItem.SubscriptionItemType,
                ValidDate = item.SubscriptionItem.ValidDate,
                Subscription = item.Subscription?.Name,
                SubscriptionPayment = item.SubscriptionPayment?.Description,
                Resource = item.Resource?.Name,
                ResourceCategory = item.ResourceCategory?.Name,
                ResourceType = item.ResourceType?.Name
            }), excelType: ExcelType.XLSX, sheetName: "Sheet1");
            // Rewinds the stream after writing, so the response is read from the first byte rather
            // than from the end of the written data.
            memoryStream.Seek(0, SeekOrigin.Begin);

            // The stream is not disposed here; it must stay open until the response has been
            // written from it.
            return new RemoteStreamContent(memoryStream, "SubscriptionItems.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        /// <summary>
        /// Needs the class-level default permission, unlike the export itself, so only a caller
        /// holding that permission can start a download. The token is a new GUID in "N" format, 32
        /// hex digits without hyphens.
        /// </summary>
        public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            var token = Guid.NewGuid().ToString("N");
            // Cached under its own value with AbsoluteExpirationRelativeToNow of 30 seconds,
            // counted from this write, so reading the token does not extend its life.
            await _excelDownloadTokenCache.SetAsync(
                token,
                new SubscriptionItemExcelDownloadTokenCacheItem { Token = token },
                new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
                });

            return new DownloadTokenResultDto
            {
                Token = token
            };
        }
    }
}
