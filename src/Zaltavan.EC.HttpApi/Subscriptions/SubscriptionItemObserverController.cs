/*
 * Serves subscription item observers under api/app/subscription-item-observers, forwarding each
 * request to ISubscriptionItemObserversAppService. It follows the same layout as the item-change
 * controller: read, lookup and single-item CRUD, an Excel export, deleting a chosen set of ids,
 * and deleting everything matching the list filter. The controller implements the service
 * interface, so the two must stay in step.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions;

[Area("app")]
[Route("api/app/subscription-item-observers")]
public class SubscriptionItemObserverController : ControllerBase, ISubscriptionItemObserversAppService
{
    protected ISubscriptionItemObserversAppService _subscriptionItemObserversAppService;

    public SubscriptionItemObserverController(ISubscriptionItemObserversAppService subscriptionItemObserversAppService)
    {
        _subscriptionItemObserversAppService = subscriptionItemObserversAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<SubscriptionItemObserverWithNavigationPropertiesDto>> GetListAsync([FromQuery] GetSubscriptionItemObserversInput input)
    {
        return _subscriptionItemObserversAppService.GetListAsync(input);
    }

    [HttpGet]
    [Route("with-navigation-properties/{id}")]
    public virtual Task<SubscriptionItemObserverWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return _subscriptionItemObserversAppService.GetWithNavigationPropertiesAsync(id);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<SubscriptionItemObserverDto> GetAsync(Guid id)
    {
        return _subscriptionItemObserversAppService.GetAsync(id);
    }

    [HttpGet]
    [Route("subscription-item-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionItemLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionItemObserversAppService.GetSubscriptionItemLookupAsync(input);
    }

    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _subscriptionItemObserversAppService.DeleteAsync(id);
    }

    [HttpPost]
    public virtual Task<SubscriptionItemObserverDto> CreateAsync([FromBody] SubscriptionItemObserverCreateDto input)
    {
        return _subscriptionItemObserversAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<SubscriptionItemObserverDto> UpdateAsync(Guid id, [FromBody] SubscriptionItemObserverUpdateDto input)
    {
        return _subscriptionItemObserversAppService.UpdateAsync(id, input);
    }

    [HttpGet]
    [Route("as-excel-file")]
    public virtual Task<IRemoteStreamContent> GetListAsExcelFileAsync([FromQuery] SubscriptionItemObserverExcelDownloadDto input)
    {
        return _subscriptionItemObserversAppService.GetListAsExcelFileAsync(input);
    }

    /// <summary>
    /// With no route template this answers DELETE on the collection path itself, reading the ids as
    /// a JSON array from the body, so callers must send a body with the DELETE.
    /// </summary>
    [HttpDelete]
    public virtual Task DeleteByIdsAsync([FromBody] List<Guid> subscriptionitemobserverIds)
    {
        return _subscriptionItemObserversAppService.DeleteByIdsAsync(subscriptionitemobserverIds);
    }

    /// <summary>
    /// Reuses GetSubscriptionItemObserversInput from the list, bound from the query string, so the
    /// filter a caller lists with can drive the deletion; the service decides what is removed.
    /// </summary>
    [HttpDelete]
    [Route("all")]
    public virtual Task DeleteAllAsync([FromQuery] GetSubscriptionItemObserversInput input)
    {
        return _subscriptionItemObserversAppService.DeleteAllAsync(input);
    }

    /// <summary>
    /// A literal route, so GET download-token is never taken as an {id}; the token comes from the
    /// service with no input.
    /// </summary>
    [HttpGet]
    [Route("download-token")]
    public virtual Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        return _subscriptionItemObserversAppService.GetDownloadTokenAsync();
    }
}
