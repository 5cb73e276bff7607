/*
 * Serves subscription changes under api/app/subscription-changes, forwarding every request to
 * ISubscriptionChangesAppService. Reads come in two shapes, a plain SubscriptionChangeDto by id
 * and a form carrying navigation properties used by the list, and a subscription lookup feeds
 * pickers. Create, update and delete take their ids from the route and values from JSON bodies.
 * The controller implements the service interface, so each of its members has an action here.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions;

[Area("app")]
[Route("api/app/subscription-changes")]
public class SubscriptionChangeController : ControllerBase, ISubscriptionChangesAppService
{
    protected ISubscriptionChangesAppService _subscriptionChangesAppService;

    public SubscriptionChangeController(ISubscriptionChangesAppService subscriptionChangesAppService)
    {
        _subscriptionChangesAppService = subscriptionChangesAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<SubscriptionChangeWithNavigationPropertiesDto>> GetListAsync([FromQuery] GetSubscriptionChangesInput input)
    {
        return _subscriptionChangesAppService.GetListAsync(input);
    }

    /// <summary>
    /// The literal segment keeps this route apart from the plain {id} GET below, which returns the
    /// bare change.
    /// </summary>
    [HttpGet]
    [Route("with-navigation-properties/{id}")]
    public virtual Task<SubscriptionChangeWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return _subscriptionChangesAppService.GetWithNavigationPropertiesAsync(id);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<SubscriptionChangeDto> GetAsync(Guid id)
    {
        return _subscriptionChangesAppService.GetAsync(id);
    }

    [HttpGet]
    [Route("subscription-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionChangesAppService.GetSubscriptionLookupAsync(input);
    }

    /// <summary>
    /// Removes one change by its route id and returns no body.
    /// </summary>
    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _subscriptionChangesAppService.DeleteAsync(id);
    }

    [HttpPost]
    public virtual Task<SubscriptionChangeDto> CreateAsync([FromBody] SubscriptionChangeCreateDto input)
    {
        return _subscriptionChangesAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<SubscriptionChangeDto> UpdateAsync(Guid id, [FromBody] SubscriptionChangeUpdateDto input)
    {
        return _subscriptionChangesAppService.UpdateAsync(id, input);
    }
}
