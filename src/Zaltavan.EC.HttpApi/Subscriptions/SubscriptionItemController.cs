/*
 * Serves subscription items under api/app/subscription-items, forwarding each request to
 * ISubscriptionItemsAppService. On top of read, lookups and CRUD it offers a summary over the list
 * filter, batch create, an existence check, bulk update, and consuming or undoing consumption of
 * an item. Ids come from the route, filters from the query string and payloads from JSON bodies.
 * The controller implements the service interface, so every member there needs an action here.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions;

[Area("app")]
[Route("api/app/subscription-items")]
public class SubscriptionItemController : ControllerBase, ISubscriptionItemsAppService
{
    protected ISubscriptionItemsAppService _subscriptionItemsAppService;

    public SubscriptionItemController(ISubscriptionItemsAppService subscriptionItemsAppService)
    {
        _subscriptionItemsAppService = subscriptionItemsAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<SubscriptionItemWithNavigationPropertiesDto>> GetListAsync([FromQuery] GetSubscriptionItemsInput input)
    {
        return _subscriptionItemsAppService.GetListAsync(input);
    }

    /// <summary>
    /// Binds the same GetSubscriptionItemsInput as the list endpoint, so a summary can be requested
    /// for exactly the filter being listed.
    /// </summary>
    [HttpGet]
    [Route("summary")]
    public virtual Task<SubscriptionItemSummaryDto> GetSummaryAsync([FromQuery] GetSubscriptionItemsInput input)
    {
        return _subscriptionItemsAppService.GetSummaryAsync(input);
    }

    [HttpGet]
    [Route("with-navigation-properties/{id}")]
    public virtual Task<SubscriptionItemWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return _subscriptionItemsAppService.GetWithNavigationPropertiesAsync(id);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<SubscriptionItemDto> GetAsync(Guid id)
    {
        return _subscriptionItemsAppService.GetAsync(id);
    }

    [HttpGet]
    [Route("subscription-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionItemsAppService.GetSubscriptionLookupAsync(input);
    }

    [HttpGet]
    [Route("subscription-payment-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionPaymentLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionItemsAppService.GetSubscriptionPaymentLookupAsync(input);
    }

    [HttpGet]
    [Route("resource-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetResourceLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionItemsAppService.GetResourceLookupAsync(input);
    }

    [HttpGet]
    [Route("resource-category-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetResourceCategoryLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionItemsAppService.GetResourceCategoryLookupAsync(input);
    }

    [HttpGet]
    [Route("resource-type-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetResourceTypeLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionItemsAppService.GetResourceTypeLookupAsync(input);
    }

    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _subscriptionItemsAppService.DeleteAsync(id);
    }

    [HttpPost]
    public virtual Task<SubscriptionItemDto> CreateAsync([FromBody] SubscriptionItemCreateDto input)
    {
        return _subscriptionItemsAppService.CreateAsync(input);
    }

    /// <summary>
    /// Returns the service's int as the response body; the controller adds nothing to it.
    /// </summary>
    [HttpPost]
    [Route("batch-create")]
    public virtual Task<int> BatchCreateAsync([FromBody] SubscriptionItemBatchCreateDto input)
    {
        return _subscriptionItemsAppService.BatchCreateAsync(input);
    }

    /// <summary>
    /// A POST although it only answers with a bool, so the SubscriptionItemExistingDto check input
    /// travels in the JSON body instead of the query string.
    /// </summary>
    [HttpPost]
    [Route("is-existing")]
    public virtual Task<bool> IsExistingAsync([FromBody] SubscriptionItemExistingDto input)
    {
        return _subscriptionItemsAppService.IsExistingAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<SubscriptionItemDto> UpdateAsync(Guid id, [FromBody] SubscriptionItemUpdateDto input)
    {
        return _subscriptionItemsAppService.UpdateAsync(id, input);
    }

    /// <summary>
    /// The ids arrive as one raw query-string value and are passed unparsed to the service, which
    /// alone decides their format; the changes to apply come from the JSON body.
    /// </summary>
    [HttpPost]
    [Route("bulk-update")]
    public virtual Task<int> BulkUpdateAsync([FromQuery] string ids, [FromBody] SubscriptionItemBulkUpdateDto input)
    {
        return _subscriptionItemsAppService.BulkUpdateAsync(ids, input);
    }

    /// <summary>
    /// Takes the subscription id from the query string as subscriptionId, not from the route, and
    /// returns one SubscriptionItemDto.
    /// </summary>
    [HttpGet]
    [Route("consuming-subscription-item")]
    public virtual Task<SubscriptionItemDto> GetConsumingSubscriptionItemAsync([FromQuery] Guid subscriptionId)
    {
        return _subscriptionItemsAppService.GetConsumingSubscriptionItemAsync(subscriptionId);
    }

    /// <summary>
    /// Consume and undo-consume are POSTs whose extra segment after {id} keeps them separate from
    /// the PUT update on {id}; each takes the item id from the route and its details from the body.
    /// </summary>
    [HttpPost]
    [Route("{id}/consume")]
    public virtual Task<SubscriptionItemDto> ConsumeAsync(Guid id, [FromBody] SubscriptionItemConsumeDto input)
    {
        return _subscriptionItemsAppService.ConsumeAsync(id, input);
    }

    [HttpPost]
    [Route("bulk-consume")]
    public virtual Task<int> BulkConsumeAsync([FromBody] SubscriptionItemBulkConsumeDto input)
    {
        return _subscriptionItemsAppService.BulkConsumeAsync(input);
    }

    [HttpPost]
    [Route("{id}/undo-consume")]
    public virtual Task<SubscriptionItemDto> UndoConsumeAsync(Guid id, [FromBody] SubscriptionItemUndoConsumeDto input)
    {
        return _subscriptionItemsAppService.UndoConsumeAsync(id, input);
    }

    /// <summary>
    /// Export filters bind from the query string, and ABP writes the returned IRemoteStreamContent
    /// as the response stream.
    /// </summary>
    [HttpGet]
    [Route("as-excel-file")]
    public virtual Task<IRemoteStreamContent> GetListAsExcelFileAsync([FromQuery] SubscriptionItemExcelDownloadDto input)
    {
        return _subscriptionItemsAppService.GetListAsExcelFileAsync(input);
    }

    [HttpGet]
    [Route("download-token")]
    public virtual Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        return _subscriptionItemsAppService.GetDownloadTokenAsync();
    }
}
