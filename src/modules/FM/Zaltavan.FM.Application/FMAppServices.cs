using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.FM.Charges
{
    /// <summary>Reads charge items for the EC services (the finance module's own service is not rebuilt).</summary>
    [RemoteService(IsEnabled = false)]
    public class ChargeItemAppService : ApplicationService, IChargeItemAppService
    {
        protected IRepository<ChargeItem, Guid> _chargeItemRepository;

        public ChargeItemAppService(IRepository<ChargeItem, Guid> chargeItemRepository)
        {
            _chargeItemRepository = chargeItemRepository;
        }

        /// <summary>The charge item that records the transaction, or null.</summary>
        public virtual async Task<ChargeItemDto?> GetByTransactionNumberAsync(string transactionNumber)
        {
            var item = string.IsNullOrEmpty(transactionNumber) ? null : await _chargeItemRepository.FirstOrDefaultAsync(x => x.TransactionNumber == transactionNumber);
            return item == null ? null : new ChargeItemDto
            {
                Id = item.Id, SerialNumber = item.SerialNumber, Description = item.Description, TransactionNumber = item.TransactionNumber, Amount = item.Amount
            };
        }
    }
}

namespace Zaltavan.FM.Payments
{
    /// <summary>Reads payment methods for the EC services (the finance module's own service is not rebuilt).</summary>
    [RemoteService(IsEnabled = false)]
    public class PaymentMethodAppService : ApplicationService, IPaymentMethodAppService
    {
        protected IRepository<PaymentMethod, Guid> _paymentMethodRepository;

        public PaymentMethodAppService(IRepository<PaymentMethod, Guid> paymentMethodRepository)
        {
            _paymentMethodRepository = paymentMethodRepository;
        }

        public virtual async Task<PaymentMethodDto> GetAsync(Guid id)
        {
            var method = await _paymentMethodRepository.GetAsync(id);
            return new PaymentMethodDto { Id = method.Id, Name = method.Name, DisplayName = method.DisplayName ?? method.Name };
        }
    }
}
