/*
 * Serves subscriptions under api/app/subscriptions by forwarding each request to
 * ISubscriptionsAppService. Beyond list, read and CRUD, it offers an Excel export, three lookups,
 * change reasons, and two per-subscription reads hung off {id}. Every action returns the service's
 * result unchanged, and since the controller implements the service interface, adding a member
 * there means adding an action here.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions;

[Area("app")]
[Route("api/app/subscriptions")]
public class SubscriptionController : ControllerBase, ISubscriptionsAppService
{
    protected ISubscriptionsAppService _subscriptionsAppService;

    public SubscriptionController(ISubscriptionsAppService subscriptionsAppService)
    {
        _subscriptionsAppService = subscriptionsAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<SubscriptionWithNavigationPropertiesDto>> GetListAsync([FromQuery] GetSubscriptionsInput input)
    {
        return _subscriptionsAppService.GetListAsync(input);
    }

    /// <summary>
    /// Uses the same query input as the list but returns a FileDto, not a stream like the
    /// as-excel-file endpoints of other controllers.
    /// </summary>
    [HttpGet]
    [Route("list-to-excel")]
    public virtual Task<FileDto> GetListToExcelAsync([FromQuery] GetSubscriptionsInput input)
    {
        return _subscriptionsAppService.GetListToExcelAsync(input);
    }

    [HttpGet]
    [Route("with-navigation-properties/{id}")]
    public virtual Task<SubscriptionWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return _subscriptionsAppService.GetWithNavigationPropertiesAsync(id);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<SubscriptionDto> GetAsync(Guid id)
    {
        return _subscriptionsAppService.GetAsync(id);
    }

    [HttpGet]
    [Route("resource-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetResourceLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionsAppService.GetResourceLookupAsync(input);
    }

    [HttpGet]
    [Route("resource-type-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid?>>> GetResourceTypeLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionsAppService.GetResourceTypeLookupAsync(input);
    }

    [HttpGet]
    [Route("app-user-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetAppUserLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionsAppService.GetAppUserLookupAsync(input);
    }

    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _subscriptionsAppService.DeleteAsync(id);
    }

    [HttpPost]
    public virtual Task<SubscriptionDto> CreateAsync([FromBody] SubscriptionCreateDto input)
    {
        return _subscriptionsAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<SubscriptionDto> UpdateAsync(Guid id, [FromBody] SubscriptionUpdateDto input)
    {
        return _subscriptionsAppService.UpdateAsync(id, input);
    }

    /// <summary>
    /// The only synchronous action here. stateId and selectedReasonId have no binding attribute or
    /// route placeholder, so MVC fills them from request values such as the query string, and a
    /// missing stateId binds to 0 rather than failing.
    /// </summary>
    [HttpGet]
    [Route("change-reasons")]
    public virtual SubscriptionChangeReasonsOutput GetChangeReasons(int stateId, int? selectedReasonId)
    {
        return _subscriptionsAppService.GetChangeReasons(stateId, selectedReasonId);
    }

    /// <summary>
    /// This and the prerequisite route below add a segment after {id}, so they route separately
    /// from the plain GET by id and take only the route Guid.
    /// </summary>
    [HttpGet]
    [Route("{id}/latest-change")]
    public virtual Task<SubscriptionChangeDto> GetLatestChangeAsync(Guid id)
    {
        return _subscriptionsAppService.GetLatestChangeAsync(id);
    }

    [HttpGet]
    [Route("{id}/extend-subscription-prerequisite")]
    public virtual Task<ExtendSubscriptionDto> GetExtendSubscriptionPrerequisiteAsync(Guid id)
    {
        return _subscriptionsAppService.GetExtendSubscriptionPrerequisiteAsync(id);
    }
}
