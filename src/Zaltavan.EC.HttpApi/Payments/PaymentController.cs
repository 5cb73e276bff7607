/*
 * Exposes payment creation over HTTP: a POST to api/app/payments binds the JSON body to a
 * CreatePaymentDto and passes it unchanged to the injected IPaymentsAppService, with no response
 * body.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Zaltavan.EC.Payments;

[Area("app")]
[Route("api/app/payments")]
public class PaymentController : ControllerBase, IPaymentsAppService
{
    protected IPaymentsAppService _paymentsAppService;

    public PaymentController(IPaymentsAppService paymentsAppService)
    {
        _paymentsAppService = paymentsAppService;
    }

    [HttpPost]
    public virtual Task CreateAsync([FromBody] CreatePaymentDto input)
    {
        return _paymentsAppService.CreateAsync(input);
    }
}
