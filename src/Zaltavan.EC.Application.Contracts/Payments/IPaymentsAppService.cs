/*
 * Service contract for paying one or more payment orders in a single call.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Zaltavan.EC.Payments
{
    public interface IPaymentsAppService : IApplicationService
    {
        Task CreateAsync(CreatePaymentDto input);
    }
}
