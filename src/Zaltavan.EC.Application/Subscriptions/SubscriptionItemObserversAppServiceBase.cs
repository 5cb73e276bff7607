/*
 * Serves the subscription item observer records: filtered and paged listing, single reads, a
 * subscription item lookup, create and update through the domain manager, three kinds of delete,
 * and an Excel export. List and detail reads map repository results to DTOs first, then fill each
 * related DTO (observer, consumer, payment, subscription, resource) with its own lookup and derive
 * a local attended date and time. Export is a two-step flow: GetDownloadTokenAsync puts a random
 * token in the distributed cache for 30 seconds, and the anonymous GetListAsExcelFileAsync accepts
 * a request only while that token is still cached.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using MiniExcelLibs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.ObjectMapping;
using Zaltavan.EC.Payments;
using Zaltavan.EC.Permissions;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Shared;
using Zaltavan.School.Staffs;

namespace Zaltavan.EC.Subscriptions;

/// <summary>
/// The class-level Authorize demands the Default permission on every member; methods below add
/// stricter permissions or, for the export, opt out with AllowAnonymous.
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize(ECPermissions.SubscriptionItemObservers.Default)]
public abstract class SubscriptionItemObserversAppServiceBase : ECAppService
{
    /// <summary>
    /// Keyed by the token string itself: GetDownloadTokenAsync writes entries and
    /// GetListAsExcelFileAsync reads them.
    /// </summary>
    protected IDistributedCache<SubscriptionItemObserverDownloadTokenCacheItem, string> _downloadTokenCache;
    protected ISubscriptionItemObserverRepository _subscriptionItemObserverRepository;
    protected SubscriptionItemObserverManager _subscriptionItemObserverManager;
    protected IRepository<SubscriptionItem, Guid> _subscriptionItemRepository;

    protected IRepository<SubscriptionPayment, Guid> _subscriptionPaymentRepository;

    protected IRepository<Subscription, Guid> _subscriptionRepository;

    protected IRepository<Resource, Guid> _resourceRepository;

    /// <summary>
    /// Fills the Observer DTO, one awaited call per record in list and detail reads.
    /// </summary>
    protected IStaffsAppService _staffsAppService;

    /// <summary>
    /// Fills the Consumer DTO from the identity user with the record's ConsumerId.
    /// </summary>
    protected IRepository<IdentityUser, Guid> _appUserRepository;

    public SubscriptionItemObserversAppServiceBase(ISubscriptionItemObserverRepository subscriptionItemObserverRepository, SubscriptionItemObserverManager subscriptionItemObserverManager, IDistributedCache<SubscriptionItemObserverDownloadTokenCacheItem, string> downloadTokenCache, IRepository<SubscriptionItem, Guid> subscriptionItemRepository, IRepository<Zaltavan.EC.Payments.SubscriptionPayment, System.Guid> subscriptionPaymentRepository, IRepository<Subscription, Guid> subscriptionRepository, IRepository<Resource, Guid> resourceRepository, IStaffsAppService staffsAppService, IRepository<IdentityUser, Guid> appUserRepository)
    {
        _downloadTokenCache = downloadTokenCache;
        _subscriptionItemObserverRepository = subscriptionItemObserverRepository;
        _subscriptionItemObserverManager = subscriptionItemObserverManager;
        _subscriptionItemRepository = subscriptionItemRepository;

        _subscriptionPaymentRepository = subscriptionPaymentRepository;

        _subscriptionRepository = subscriptionRepository;

        _resourceRepository = resourceRepository;

        _staffsAppService = staffsAppService;

        _appUserRepository = appUserRepository;
    }

    /// <summary>
    /// Count and page are two separate queries with the same filter arguments, so TotalCount covers
    /// every match while Items holds only the requested page. Both calls must keep the same filter
    /// order.
    /// </summary>
    public virtual async Task<PagedResultDto<SubscriptionItemObserverWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionItemObserversInput input)
    {
        var totalCount = await _subscriptionItemObserverRepository.GetCountAsync(input.FilterText, input.ObserverId, input.AttendedDateTimeMin, input.AttendedDateTimeMax, input.IsPrincipal, input.IsAssistant, input.ConsumerId, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.CommissionMin, input.CommissionMax, input.CommissionByPercentage, input.SubscriptionPaymentId, input.SubscriptionId, input.ResourceId, input.Remark, input.SubscriptionItemId);
        var items = await _subscriptionItemObserverRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.ObserverId, input.AttendedDateTimeMin, input.AttendedDateTimeMax, input.IsPrincipal, input.IsAssistant, input.ConsumerId, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.CommissionMin, input.CommissionMax, input.CommissionByPercentage, input.SubscriptionPaymentId, input.SubscriptionId, input.ResourceId, input.Remark, input.SubscriptionItemId, input.Sorting, input.MaxResultCount, input.SkipCount);
        // Related DTOs are filled on the mapped DTOs, not on the entities, so nothing here is
        // written back.
        var result = ObjectMapper.Map<List<SubscriptionItemObserverWithNavigationProperties>, List<SubscriptionItemObserverWithNavigationPropertiesDto>>(items);

        // Each row can trigger up to five more awaited lookups, so a page of 10 rows can issue up
        // to 50 extra calls.
        foreach (var item in result)
        {
            // ToLocalTime uses the server's time zone and treats an Unspecified kind as UTC. The
            // result has kind Local, which the later ToLocalTime calls on this value leave
            // unchanged.
            item.SubscriptionItemObserver.AttendedDateTime = item.SubscriptionItemObserver.AttendedDateTime.ToLocalTime();
            item.SubscriptionItemObserver.StartTime = item.SubscriptionItemObserver.StartTime?.ToLocalTime();
            item.SubscriptionItemObserver.EndTime = item.SubscriptionItemObserver.EndTime?.ToLocalTime();
            // ObserverId and ConsumerId are non-nullable, so Guid.Empty stands for "unset" and
            // skips the lookup.
            if (item.SubscriptionItemObserver.ObserverId != Guid.Empty)
            {
                item.SubscriptionItemObserver.Observer = await _staffsAppService.GetAsync(item.SubscriptionItemObserver.ObserverId);
            }
            if (item.SubscriptionItemObserver.ConsumerId != Guid.Empty)
            {
                item.SubscriptionItemObserver.Consumer = ObjectMapper.Map<IdentityUser, IdentityUserDto>(await _appUserRepository.GetAsync(item.SubscriptionItemObserver.ConsumerId));
            }
            // The nullable ids are looked up only when they have a value. The repository's
            // GetAsync throws for an id it cannot find, which fails the whole list call.
            if (item.SubscriptionItemObserver.SubscriptionPaymentId != null)
            {
                item.SubscriptionItemObserver.SubscriptionPayment = ObjectMapper.Map<Zaltavan.EC.Payments.SubscriptionPayment, Zaltavan.EC.Payments.SubscriptionPaymentDto>(await _subscriptionPaymentRepository.GetAsync(item.SubscriptionItemObserver.SubscriptionPaymentId.Value));
            }
            if (item.SubscriptionItemObserver.SubscriptionId != null)
            {
                item.SubscriptionItemObserver.Subscription = ObjectMapper.Map<Zaltavan.EC.Subscriptions.Subscription, Zaltavan.EC.Subscriptions.SubscriptionDto>(await _subscriptionRepository.GetAsync(item.SubscriptionItemObserver.SubscriptionId.Value));
            }
            if (item.SubscriptionItemObserver.ResourceId != null)
            {
                item.SubscriptionItemObserver.Resource = ObjectMapper.Map<Zaltavan.EC.Resources.Resource, Zaltavan.EC.Resources.ResourceDto>(await _resourceRepository.GetAsync(item.SubscriptionItemObserver.ResourceId.Value));
            }
            // Splits the attended moment into date and time parts. For example, a local time of
            // 14:37:52 gives AttendedTime 14:37 because the seconds are dropped.
            item.SubscriptionItemObserver.AttendedDate = DateOnly.FromDateTime(item.SubscriptionItemObserver.AttendedDateTime.ToLocalTime());
            item.SubscriptionItemObserver.AttendedTime = new TimeOnly(item.SubscriptionItemObserver.AttendedDateTime.ToLocalTime().Hour, item.SubscriptionItemObserver.AttendedDateTime.ToLocalTime().Minute);
        }

        return new PagedResultDto<SubscriptionItemObserverWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = result
        };
    }

    /// <summary>
    /// Unlike GetListAsync, Observer and Consumer are fetched with no Guid.Empty check.
    /// AttendedDateTime, StartTime and EndTime keep their stored values here; only the derived date
    /// and time parts below are converted to local time.
    /// </summary>
    public virtual async Task<SubscriptionItemObserverWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        var result = ObjectMapper.Map<SubscriptionItemObserverWithNavigationProperties, SubscriptionItemObserverWithNavigationPropertiesDto>(
        await _subscriptionItemObserverRepository.GetWithNavigationPropertiesAsync(id));
        result.SubscriptionItemObserver.Observer = await _staffsAppService.GetAsync(result.SubscriptionItemObserver.ObserverId);
        result.SubscriptionItemObserver.Consumer = ObjectMapper.Map<IdentityUser, IdentityUserDto>(await _appUserRepository.GetAsync(result.SubscriptionItemObserver.ConsumerId));
        if (result.SubscriptionItemObserver.SubscriptionPaymentId != null)
        {
            result.SubscriptionItemObserver.SubscriptionPayment = ObjectMapper.Map<Zaltavan.EC.Payments.SubscriptionPayment, Zaltavan.EC.Payments.SubscriptionPaymentDto>(await _subscriptionPaymentRepository.GetAsync(result.SubscriptionItemObserver.SubscriptionPaymentId.Value));
        }
        if (result.SubscriptionItemObserver.SubscriptionId != null)
        {
            result.SubscriptionItemObserver.Subscription = ObjectMapper.Map<Zaltavan.EC.Subscriptions.Subscription, Zaltavan.EC.Subscriptions.SubscriptionDto>(await _subscriptionRepository.GetAsync(result.SubscriptionItemObserver.SubscriptionId.Value));
        }
        if (result.SubscriptionItemObserver.ResourceId != null)
        {
            result.SubscriptionItemObserver.Resource = ObjectMapper.Map<Zaltavan.EC.Resources.Resource, Zaltavan.EC.Resources.ResourceDto>(await _resourceRepository.GetAsync(result.SubscriptionItemObserver.ResourceId.Value));
        }

        result.SubscriptionItemObserver.AttendedDate = DateOnly.FromDateTime(result.SubscriptionItemObserver.AttendedDateTime.ToLocalTime());
        result.SubscriptionItemObserver.AttendedTime = new TimeOnly(result.SubscriptionItemObserver.AttendedDateTime.ToLocalTime().Hour, result.SubscriptionItemObserver.AttendedDateTime.ToLocalTime().Minute);
        return result;
    }

    /// <summary>
    /// Returns the bare record, with no related DTOs and no time conversion.
    /// </summary>
    public virtual async Task<SubscriptionItemObserverDto> GetAsync(Guid id)
    {
        return ObjectMapper.Map<SubscriptionItemObserver, SubscriptionItemObserverDto>(
            await _subscriptionItemObserverRepository.GetAsync(id));
    }

    /// <summary>
    /// A null or whitespace filter returns all items. Otherwise the match is a substring match on
    /// Name, and items with a null Name are excluded.
    /// </summary>
    public virtual async Task<PagedResultDto<LookupDto<System.Guid>>> GetSubscriptionItemLookupAsync(LookupRequestDto input)
    {
        var query = (await _subscriptionItemRepository.GetQueryableAsync()).WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.Name != null && x.Name.Contains(input.Filter));

        // PageBy skips SkipCount rows and then takes MaxResultCount rows.
        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<SubscriptionItem>();
        // The count runs on the unpaged query, so it reports every filtered match. For example, 45
        // matches with page size 10 give 10 items and a TotalCount of 45.
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<System.Guid>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<SubscriptionItem>, List<LookupDto<System.Guid>>>(lookupData),
        };
    }

    /// <summary>
    /// Requires the Delete permission on top of the class-level Default permission.
    /// </summary>
    [Authorize(ECPermissions.SubscriptionItemObservers.Delete)]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _subscriptionItemObserverRepository.DeleteAsync(id);
    }

    [Authorize(ECPermissions.SubscriptionItemObservers.Create)]
    public virtual async Task<SubscriptionItemObserverDto> CreateAsync(SubscriptionItemObserverCreateDto input)
    {
        // Guid.Empty is rejected with a localized message before the manager is called, so nothing
        // is written.
        if (input.SubscriptionItemId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["SubscriptionItem"]]);
        }

        // The manager takes many arguments of the same type, so a swapped argument would still
        // compile. The order must match the manager's signature exactly.
        var subscriptionItemObserver = await _subscriptionItemObserverManager.CreateAsync(
            input.SubscriptionItemId, input.ObserverId, input.AttendedDateTime, input.IsPrincipal, input.IsAssistant, input.ConsumerId, input.CommissionByPercentage, input.StartTime, input.EndTime, input.Commission, input.SubscriptionPaymentId, input.SubscriptionId, input.ResourceId, input.Remark
        );

        return ObjectMapper.Map<SubscriptionItemObserver, SubscriptionItemObserverDto>(subscriptionItemObserver);
    }

    [Authorize(ECPermissions.SubscriptionItemObservers.Edit)]
    public virtual async Task<SubscriptionItemObserverDto> UpdateAsync(Guid id, SubscriptionItemObserverUpdateDto input)
    {
        if (input.SubscriptionItemId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["SubscriptionItem"]]);
        }

        // Passes the client's ConcurrencyStamp along with the id and the new values.
        var subscriptionItemObserver = await _subscriptionItemObserverManager.UpdateAsync(
            id,
            input.SubscriptionItemId, input.ObserverId, input.AttendedDateTime, input.IsPrincipal, input.IsAssistant, input.ConsumerId, input.CommissionByPercentage, input.StartTime, input.EndTime, input.Commission, input.SubscriptionPaymentId, input.SubscriptionId, input.ResourceId, input.Remark, input.ConcurrencyStamp
        );

        return ObjectMapper.Map<SubscriptionItemObserver, SubscriptionItemObserverDto>(subscriptionItemObserver);
    }

    /// <summary>
    /// AllowAnonymous lifts the class-level permission, so the token check below is the only gate
    /// on this call.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionItemObserverExcelDownloadDto input)
    {
        // The token is used as its own cache key. A token that was never issued or has expired
        // after 30 seconds yields null and throws. The entry is not removed here, so it can be
        // reused until it expires.
        var downloadToken = await _downloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new Volo.Abp.Authorization.AbpAuthorizationException("Invalid download token: " + input.DownloadToken);
        }

        // Null sorting, int.MaxValue as the page size and a skip of 0 export every match in one
        // unpaged read.
        var items = await _subscriptionItemObserverRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.ObserverId, input.AttendedDateTimeMin, input.AttendedDateTimeMax, input.IsPrincipal, input.IsAssistant, input.ConsumerId, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.CommissionMin, input.CommissionMax, input.CommissionByPercentage, input.SubscriptionPaymentId, input.SubscriptionId, input.ResourceId, input.Remark, input.SubscriptionItemId, null, int.MaxValue, 0);
        // The stream goes to the returned content and is read after this method returns, so it
        // must not be disposed here.
        var memoryStream = new MemoryStream();
        // The anonymous type's properties become the column headers, in this order. Ids are
        // exported raw, with only the subscription item name resolved, and a missing item leaves
        // an empty cell. Times are written without the local conversion that GetListAsync applies.
        await memoryStream.SaveAsAsync(items.Select(item => new
        {
            ObserverId = item.SubscriptionItemObserver.ObserverId,
            AttendedDateTime = item.SubscriptionItemObserver.AttendedDateTime,
            IsPrincipal = item.SubscriptionItemObserver.IsPrincipal,
            IsAssistant = item.SubscriptionItemObserver.IsAssistant,
            ConsumerId = item.SubscriptionItemObserver.ConsumerId,
            StartTime = item.SubscriptionItemObserver.StartTime,
            EndTime = item.SubscriptionItemObserver.EndTime,
            Commission = item.SubscriptionItemObserver.Commission,
            CommissionByPercentage = item.SubscriptionItemObserver.CommissionByPercentage,
            SubscriptionPaymentId = item.SubscriptionItemObserver.SubscriptionPaymentId,
            SubscriptionId = item.SubscriptionItemObserver.SubscriptionId,
            ResourceId = item.SubscriptionItemObserver.ResourceId,
            Remark = item.SubscriptionItemObserver.Remark,
            SubscriptionItemName = item.SubscriptionItem?.Name,
        }));
        // The write leaves the position at the end of the stream. Without this rewind the download
        // would be empty.
        memoryStream.Seek(0, SeekOrigin.Begin);
        return new RemoteStreamContent(memoryStream, "SubscriptionItemObservers.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    [Authorize(ECPermissions.SubscriptionItemObservers.Delete)]
    public virtual async Task DeleteByIdsAsync(List<Guid> subscriptionitemobserverIds)
    {
        // Removes every record whose id is in the list, in one repository call.
        await _subscriptionItemObserverRepository.DeleteManyAsync(subscriptionitemobserverIds);
    }

    [Authorize(ECPermissions.SubscriptionItemObservers.Delete)]
    public virtual async Task DeleteAllAsync(GetSubscriptionItemObserversInput input)
    {
        // Takes the same filter arguments, in the same order, as GetCountAsync in GetListAsync.
        await _subscriptionItemObserverRepository.DeleteAllAsync(input.FilterText, input.ObserverId, input.AttendedDateTimeMin, input.AttendedDateTimeMax, input.IsPrincipal, input.IsAssistant, input.ConsumerId, input.StartTimeMin, input.StartTimeMax, input.EndTimeMin, input.EndTimeMax, input.CommissionMin, input.CommissionMax, input.CommissionByPercentage, input.SubscriptionPaymentId, input.SubscriptionId, input.ResourceId, input.Remark, input.SubscriptionItemId);
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // The "N" format gives 32 hex digits with no hyphens, so the token is safe to place in a
        // query string.
        var token = Guid.NewGuid().ToString("N");

        // The entry expires 30 seconds after it is set, so the client must call the export within
        // that window.
        await _downloadTokenCache.SetAsync(
            token,
            new SubscriptionItemObserverDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            }
        );


        // Only the token goes back to the caller; the cache entry stays on the server until it
        // expires.
        return new DownloadTokenResultDto
        {
            Token = token
        };
    }

}
