/*
 * Serves subscription item changes under api/app/subscription-item-changes, forwarding each
 * request to ISubscriptionItemChangesAppService. Besides read, lookup and single-item CRUD it
 * supports an Excel export, deleting a chosen set of ids, and deleting everything that matches the
 * list filter. The controller implements the service interface, so its actions must match that
 * interface one for one.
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
[Route("api/app/subscription-item-changes")]
public class SubscriptionItemChangeController : ControllerBase, ISubscriptionItemChangesAppService
{
    protected ISubscriptionItemChangesAppService _subscriptionItemChangesAppService;

    public SubscriptionItemChangeController(ISubscriptionItemChangesAppService subscriptionItemChangesAppService)
    {
        _subscriptionItemChangesAppService = subscriptionItemChangesAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<SubscriptionItemChangeWithNavigationPropertiesDto>> GetListAsync([FromQuery] GetSubscriptionItemChangesInput input)
    {
        return _subscriptionItemChangesAppService.GetListAsync(input);
    }

    [HttpGet]
    [Route("with-navigation-properties/{id}")]
    public virtual Task<SubscriptionItemChangeWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return _subscriptionItemChangesAppService.GetWithNavigationPropertiesAsync(id);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<SubscriptionItemChangeDto> GetAsync(Guid id)
    {
        return _subscriptionItemChangesAppService.GetAsync(id);
    }

    [HttpGet]
    [Route("subscription-item-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionItemLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionItemChangesAppService.GetSubscriptionItemLookupAsync(input);
    }

    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _subscriptionItemChangesAppService.DeleteAsync(id);
    }

    [HttpPost]
    public virtual Task<SubscriptionItemChangeDto> CreateAsync([FromBody] SubscriptionItemChangeCreateDto input)
    {
        return _subscriptionItemChangesAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<SubscriptionItemChangeDto> UpdateAsync(Guid id, [FromBody] SubscriptionItemChangeUpdateDto input)
    {
        return _subscriptionItemChangesAppService.UpdateAsync(id, input);
    }

    [HttpGet]
    [Route("as-excel-file")]
    public virtual Task<IRemoteStreamContent> GetListAsExcelFileAsync([FromQuery] SubscriptionItemChangeExcelDownloadDto input)
    {
        return _subscriptionItemChangesAppService.GetListAsExcelFileAsync(input);
    }

    /// <summary>
    /// With no route template this answers DELETE on the collection path itself, and the ids arrive
    /// as a JSON array in the request body, so callers must send a body with the DELETE.
    /// </summary>
    [HttpDelete]
    public virtual Task DeleteByIdsAsync([FromBody] List<Guid> subscriptionitemchangeIds)
    {
        return _subscriptionItemChangesAppService.DeleteByIdsAsync(subscriptionitemchangeIds);
    }

    /// <summary>
    /// Takes the same GetSubscriptionItemChangesInput as the list, bound from the query string, so
    /// a filter used for listing can be reused here; which rows go is decided by the service.
    /// </summary>
    [HttpDelete]
    [Route("all")]
    public virtual Task DeleteAllAsync([FromQuery] GetSubscriptionItemChangesInput input)
    {
        return _subscriptionItemChangesAppService.DeleteAllAsync(input);
    }

    /// <summary>
    /// A literal route, so it wins over the {id} template for GET; the service produces the token
    /// from no input.
    /// </summary>
    [HttpGet]
    [Route("download-token")]
    public virtual Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        return _subscriptionItemChangesAppService.GetDownloadTokenAsync();
    }
}
