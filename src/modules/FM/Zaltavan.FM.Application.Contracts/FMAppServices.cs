/*
 * Declares the finance reads the EC services use, with the DTOs they return: a charge item found
 * by its transaction number, which can be null, and a payment method read by its id.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Zaltavan.FM.Charges
{
    public interface IChargeItemAppService : IApplicationService
    {
        Task<ChargeItemDto?> GetByTransactionNumberAsync(string transactionNumber);
    }

    public class ChargeItemDto : EntityDto<Guid>
    {
        public string SerialNumber { get; set; } = null!;

        public string? Description { get; set; }

        public string? TransactionNumber { get; set; }

        public decimal Amount { get; set; }
    }
}

namespace Zaltavan.FM.Payments
{
    public interface IPaymentMethodAppService : IApplicationService
    {
        Task<PaymentMethodDto> GetAsync(Guid id);
    }

    public class PaymentMethodDto : EntityDto<Guid>
    {
        public string Name { get; set; } = null!;

        /// <summary>
        /// The payment method service fills this with Name when the row has none, so callers of
        /// that service get a value here.
        /// </summary>
        public string? DisplayName { get; set; }
    }
}
