/*
 * Serves subscription item change records through listing, fetching, lookup, create, update,
 * delete and Excel export. Reads go through the change repository and are mapped to DTOs by
 * ObjectMapper, creates and updates go through the change manager, and deletes go straight to the
 * repository. Export is a two-step flow: GetDownloadTokenAsync caches a random token for 30
 * seconds, and GetListAsExcelFileAsync, open to anonymous callers, proceeds only while that token
 * is cached. The class-level Authorize demands the Default permission, with Create, Edit or Delete
 * demanded on top for writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using Zaltavan.EC;
using Zaltavan.EC.Permissions;
using Zaltavan.Schools;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using MiniExcelLibs;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions
{
    [RemoteService(IsEnabled = false)]
    [Authorize(ECPermissions.SubscriptionItemChanges.Default)]
    public abstract class SubscriptionItemChangesAppServiceBase : ECAppService
    {
        /// <summary>
        /// Short-lived store keyed by token string; GetDownloadTokenAsync writes to it and
        /// GetListAsExcelFileAsync reads from it.
        /// </summary>
        protected IDistributedCache<SubscriptionItemChangeDownloadTokenCacheItem, string> _downloadTokenCache;
        protected ISubscriptionItemChangeRepository _subscriptionItemChangeRepository;
        protected SubscriptionItemChangeManager _subscriptionItemChangeManager;
        /// <summary>
        /// Used here only to build the subscription item lookup.
        /// </summary>
        protected IRepository<SubscriptionItem, Guid> _subscriptionItemRepository;

        public SubscriptionItemChangesAppServiceBase(ISubscriptionItemChangeRepository subscriptionItemChangeRepository, SubscriptionItemChangeManager subscriptionItemChangeManager, IDistributedCache<SubscriptionItemChangeDownloadTokenCacheItem, string> downloadTokenCache, IRepository<SubscriptionItem, Guid> subscriptionItemRepository)
        {
            _downloadTokenCache = downloadTokenCache;
            _subscriptionItemChangeRepository = subscriptionItemChangeRepository;
            _subscriptionItemChangeManager = subscriptionItemChangeManager; _subscriptionItemRepository = subscriptionItemRepository;
        }

        /// <summary>
        /// Runs two queries with the same filters: a count over all matches and a page shaped by
        /// Sorting, SkipCount and MaxResultCount. For example, 57 matches with MaxResultCount 10
        /// give TotalCount 57 and at most 10 items.
        /// </summary>
        public virtual async Task<PagedResultDto<SubscriptionItemChangeWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionItemChangesInput input)
        {
            var totalCount = await _subscriptionItemChangeRepository.GetCountAsync(input.FilterText, input.ChangedTimeMin, input.ChangedTimeMax, input.PlannedTimeMin, input.PlannedTimeMax, input.ReplannedTimeMin, input.ReplannedTimeMax, input.State, input.ChangeReason, input.Remark, input.SubscriptionItemId);
            var items = await _subscriptionItemChangeRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.ChangedTimeMin, input.ChangedTimeMax, input.PlannedTimeMin, input.PlannedTimeMax, input.ReplannedTimeMin, input.ReplannedTimeMax, input.State, input.ChangeReason, input.Remark, input.SubscriptionItemId, input.Sorting, input.MaxResultCount, input.SkipCount);

            return new PagedResultDto<SubscriptionItemChangeWithNavigationPropertiesDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<SubscriptionItemChangeWithNavigationProperties>, List<SubscriptionItemChangeWithNavigationPropertiesDto>>(items)
            };
        }

        /// <summary>
        /// Returns the change together with its subscription item, mapped into one DTO.
        /// </summary>
        public virtual async Task<SubscriptionItemChangeWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
        {
            return ObjectMapper.Map<SubscriptionItemChangeWithNavigationProperties, SubscriptionItemChangeWithNavigationPropertiesDto>
                (await _subscriptionItemChangeRepository.GetWithNavigationPropertiesAsync(id));
        }

        /// <summary>
        /// Maps the bare entity without its subscription item, unlike
        /// GetWithNavigationPropertiesAsync.
        /// </summary>
        public virtual async Task<SubscriptionItemChangeDto> GetAsync(Guid id)
        {
            return ObjectMapper.Map<SubscriptionItemChange, SubscriptionItemChangeDto>(
                await _subscriptionItemChangeRepository.GetAsync(id));
        }

        public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionItemLookupAsync(LookupRequestDto input)
        {
            var queryable = await _subscriptionItemRepository.GetQueryableAsync();
            // The name filter applies only when Filter holds non-whitespace text, and the null
            // check keeps Contains away from items that have no name.
            var query = queryable
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                    x => x.Name != null && x.Name.Contains(input.Filter));

            // Fetches one page, while the count below runs on the unpaged query, so TotalCount
            // covers all matching items.
            var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<SubscriptionItem>();
            var totalCount = query.Count();
            return new PagedResultDto<LookupDto<Guid>>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<SubscriptionItem>, List<LookupDto<Guid>>>(lookupData)
            };
        }

        [Authorize(ECPermissions.SubscriptionItemChanges.Delete)]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _subscriptionItemChangeRepository.DeleteAsync(id);
        }

        [Authorize(ECPermissions.SubscriptionItemChanges.Create)]
        public virtual async Task<SubscriptionItemChangeDto> CreateAsync(SubscriptionItemChangeCreateDto input)
        {
            // A default Guid means no subscription item was chosen, so the request is rejected
            // with a localized message before the manager is called.
            if(input.SubscriptionItemId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["SubscriptionItem"]]);
            }

            // Building and saving the entity happen in the manager; this method only validates the
            // input and maps the result.
            var subscriptionItemChange = await _subscriptionItemChangeManager.CreateAsync(
            input.SubscriptionItemId, input.ChangedTime, input.State, input.ChangeReason, input.PlannedTime, input.ReplannedTime, input.Remark);

            return ObjectMapper.Map<SubscriptionItemChange, SubscriptionItemChangeDto>(subscriptionItemChange);
        }

        [Authorize(ECPermissions.SubscriptionItemChanges.Edit)]
        public virtual async Task<SubscriptionItemChangeDto> UpdateAsync(Guid id, SubscriptionItemChangeUpdateDto input)
        {
            // Same required-item check as in CreateAsync; id picks the record and input carries
            // all of its new values.
            if(input.SubscriptionItemId == default)
            {
                throw new UserFriendlyException(L["The {0} field is required.", L["SubscriptionItem"]]);
            }

            var subscriptionItemChange = await _subscriptionItemChangeManager.UpdateAsync(
            id, input.SubscriptionItemId, input.ChangedTime, input.State, input.ChangeReason, input.PlannedTime, input.ReplannedTime, input.Remark);

            return ObjectMapper.Map<SubscriptionItemChange, SubscriptionItemChangeDto>(subscriptionItemChange);
        }

        /// <summary>
        /// AllowAnonymous lifts the class-level permission check, which leaves the cached token as
        /// the only gate on this method.
        /// </summary>
        [AllowAnonymous]
        public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionItemChangeExcelDownloadDto input)
        {
            var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
            // A missing entry means the token was never issued or its 30 seconds have passed. The
            // entry is not removed here, so the same token keeps working until it expires.
            if (downloadToken == null || input.DownloadToken != downloadToken.Token)
            {
                throw new AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
            }

            // Uses the same filters as GetListAsync but passes no sorting, skip or max-count
            // arguments.
            var subscriptionItemChanges = await _subscriptionItemChangeRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.ChangedTimeMin, input.ChangedTimeMax, input.PlannedTimeMin, input.PlannedTimeMax, input.ReplannedTimeMin, input.ReplannedTimeMax, input.State, input.ChangeReason, input.Remark, input.SubscriptionItemId);

            // Flattens each row into an anonymous object whose property names become the sheet's
            // column headers. SubscriptionItemName is null when a change has no subscription item
            // attached.
            var items = subscriptionItemChanges.Select(item => new
            {
                ChangedTime = item.SubscriptionItemChange.ChangedTime,
                PlannedTime = item.SubscriptionItemChange.PlannedTime,
                ReplannedTime = item.SubscriptionItemChange.ReplannedTime,
                State = item.SubscriptionItemChange.State,
                ChangeReason = item.SubscriptionItemChange.ChangeReason,
                Remark = item.SubscriptionItemChange.Remark,

                SubscriptionItemName = item.SubscriptionItem?.Name
            });

            var memoryStream = new MemoryStream();

            // MiniExcel writes the rows into the stream as an xlsx workbook.
            await memoryStream.SaveAsAsync(items);

            // Rewinds the stream so the returned content is read from the start and not from the
            // end left by the write.
            memoryStream.Seek(0, SeekOrigin.Begin);

            return new RemoteStreamContent(memoryStream, "SubscriptionItemChanges.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        [Authorize(ECPermissions.SubscriptionItemChanges.Delete)]
        public virtual async Task DeleteByIdsAsync(List<Guid> subscriptionitemchangeIds)
        {
            // Removes the listed ids in a single repository call.
            await _subscriptionItemChangeRepository.DeleteManyAsync(subscriptionitemchangeIds);
        }

        [Authorize(ECPermissions.SubscriptionItemChanges.Delete)]
        public virtual async Task DeleteAllAsync(GetSubscriptionItemChangesInput input)
        {
            // Applies the list filters without paging and deletes every record the repository
            // matches.
            await _subscriptionItemChangeRepository.DeleteAllAsync(input.FilterText, input.ChangedTimeMin, input.ChangedTimeMax, input.PlannedTimeMin, input.PlannedTimeMax, input.ReplannedTimeMin, input.ReplannedTimeMax, input.State, input.ChangeReason, input.Remark, input.SubscriptionItemId);
        }

        public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
        {
            // The "N" format gives 32 hex digits without hyphens, and that string serves as both
            // the cache key and the stored value.
            var token = Guid.NewGuid().ToString("N");

            // The entry expires 30 seconds after it is set, so the export call has to follow
            // within that window.
            await _downloadTokenCache.SetAsync(token, new SubscriptionItemChangeDownloadTokenCacheItem { Token = token }, new DistributedCacheEntryOptions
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
