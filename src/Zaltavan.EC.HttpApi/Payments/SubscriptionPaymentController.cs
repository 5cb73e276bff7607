/*
 * Maps the subscription-payment API under api/app/subscription-payments onto
 * ISubscriptionPaymentsAppService. Each action forwards its bound arguments to the service method
 * of the same name and returns the service's task as is. The controller implements the same
 * interface, so every interface member needs a method here, even the ones with no route. All
 * actions share the one service instance injected through the constructor.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Payments;

/// <summary>The steps of a confirmation (applying a paid order to its subscription) are not served.</summary>
[Area("app")]
[Route("api/app/subscription-payments")]
public class SubscriptionPaymentController : ControllerBase, ISubscriptionPaymentsAppService
{
    /// <summary>
    /// Set once by the constructor from dependency injection and used by every method; being
    /// protected, a subclass that overrides an action still reaches the same service.
    /// </summary>
    protected ISubscriptionPaymentsAppService _subscriptionPaymentsAppService;

    public SubscriptionPaymentController(ISubscriptionPaymentsAppService subscriptionPaymentsAppService)
    {
        _subscriptionPaymentsAppService = subscriptionPaymentsAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<SubscriptionPaymentWithNavigationPropertiesDto>> GetListAsync([FromQuery] GetSubscriptionPaymentsInput input)
    {
        return _subscriptionPaymentsAppService.GetListAsync(input);
    }

    [HttpGet]
    [Route("with-navigation-properties/{id}")]
    public virtual Task<SubscriptionPaymentWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.GetWithNavigationPropertiesAsync(id);
    }

    /// <summary>
    /// Literal routes such as download-token and active-gateways take precedence over this {id}
    /// template in ASP.NET Core routing, so those paths never arrive here as an id; {id} has no
    /// constraint, so a non-Guid value fails model binding rather than route matching.
    /// </summary>
    [HttpGet]
    [Route("{id}")]
    public virtual Task<SubscriptionPaymentDto> GetAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.GetAsync(id);
    }

    [HttpGet]
    [Route("subscription-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionPaymentsAppService.GetSubscriptionLookupAsync(input);
    }

    /// <summary>
    /// Resource lookup keys are Guid? while the subscription and app-user lookups use Guid,
    /// matching the interface signatures this class must mirror.
    /// </summary>
    [HttpGet]
    [Route("resource-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid?>>> GetResourceLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionPaymentsAppService.GetResourceLookupAsync(input);
    }

    [HttpGet]
    [Route("app-user-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetAppUserLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _subscriptionPaymentsAppService.GetAppUserLookupAsync(input);
    }

    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.DeleteAsync(id);
    }

    [HttpPost]
    public virtual Task<SubscriptionPaymentDto> CreateAsync([FromBody] SubscriptionPaymentCreateDto input)
    {
        return _subscriptionPaymentsAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<SubscriptionPaymentDto> UpdateAsync(Guid id, [FromBody] SubscriptionPaymentUpdateDto input)
    {
        return _subscriptionPaymentsAppService.UpdateAsync(id, input);
    }

    [HttpGet]
    [Route("active-gateways")]
    public virtual Task<List<PaymentGatewayModel>> GetActiveGatewaysAsync([FromQuery] GetActiveGatewaysInput input)
    {
        return _subscriptionPaymentsAppService.GetActiveGatewaysAsync(input);
    }

    /// <summary>
    /// The bool from the service becomes the response body; the controller neither inspects it nor
    /// changes the status code.
    /// </summary>
    [HttpPost]
    [Route("{id}/confirm-payment")]
    public virtual Task<bool> ConfirmPaymentAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.ConfirmPaymentAsync(id);
    }

    [HttpPost]
    [Route("{id}/cancel-payment")]
    public virtual Task CancelPaymentAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.CancelPaymentAsync(id);
    }

    /// <summary>
    /// NonAction keeps this and the four success handlers below out of routing, so they can only be
    /// called from code that holds the controller or the service, never through this controller's
    /// routes.
    /// </summary>
    [NonAction]
    public virtual Task UpdateSubscriptionForPaymentAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.UpdateSubscriptionForPaymentAsync(id);
    }

    [NonAction]
    public virtual Task BuyNowSucceedAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.BuyNowSucceedAsync(id);
    }

    [NonAction]
    public virtual Task NewSubscriptionSucceedAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.NewSubscriptionSucceedAsync(id);
    }

    [NonAction]
    public virtual Task UpgradeSucceedAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.UpgradeSucceedAsync(id);
    }

    [NonAction]
    public virtual Task ExtendSucceedAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.ExtendSucceedAsync(id);
    }

    /// <summary>
    /// Like confirm and cancel, this is a bodiless POST on the payment's own path; only the route
    /// id reaches the service.
    /// </summary>
    [HttpPost]
    [Route("{id}/payment-failed")]
    public virtual Task PaymentFailedAsync(Guid id)
    {
        return _subscriptionPaymentsAppService.PaymentFailedAsync(id);
    }

    /// <summary>
    /// Export filters bind from the query string, and the IRemoteStreamContent from the service is
    /// written by ABP as the response stream.
    /// </summary>
    [HttpGet]
    [Route("as-excel-file")]
    public virtual Task<IRemoteStreamContent> GetListAsExcelFileAsync([FromQuery] SubscriptionPaymentExcelDownloadDto input)
    {
        return _subscriptionPaymentsAppService.GetListAsExcelFileAsync(input);
    }

    [HttpGet]
    [Route("download-token")]
    public virtual Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        return _subscriptionPaymentsAppService.GetDownloadTokenAsync();
    }
}
