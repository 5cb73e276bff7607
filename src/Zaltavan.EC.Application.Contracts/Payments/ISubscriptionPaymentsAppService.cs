/*
 * Service contract for the payment orders of subscriptions. It offers a paged list with navigation
 * data, lookups for the subscription, resource and user pickers, and create, update and delete. It
 * also lists the active gateways, moves a payment through its success, failure and cancel
 * outcomes, and exports to Excel. The export takes two calls: GetDownloadTokenAsync hands out a
 * token, and the caller passes it in SubscriptionPaymentExcelDownloadDto to
 * GetListAsExcelFileAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Payments
{
    public interface ISubscriptionPaymentsAppService : IApplicationService
    {
        Task<PagedResultDto<SubscriptionPaymentWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionPaymentsInput input);

        Task<SubscriptionPaymentWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);

        Task<SubscriptionPaymentDto> GetAsync(Guid id);

        Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync(LookupRequestDto input);

        /// <summary>
        /// Resource lookup keys are nullable Guid, matching the optional ResourceId of a payment
        /// order; subscription and user lookup keys are plain Guid.
        /// </summary>
        Task<PagedResultDto<LookupDto<Guid?>>> GetResourceLookupAsync(LookupRequestDto input);

        Task<PagedResultDto<LookupDto<Guid>>> GetAppUserLookupAsync(LookupRequestDto input);

        Task DeleteAsync(Guid id);

        Task<SubscriptionPaymentDto> CreateAsync(SubscriptionPaymentCreateDto input);

        Task<SubscriptionPaymentDto> UpdateAsync(Guid id, SubscriptionPaymentUpdateDto input);

        Task<List<PaymentGatewayModel>> GetActiveGatewaysAsync(GetActiveGatewaysInput input);

        Task<bool> ConfirmPaymentAsync(Guid id);

        Task CancelPaymentAsync(Guid id);

        Task UpdateSubscriptionForPaymentAsync(Guid id);

        Task BuyNowSucceedAsync(Guid id);

        Task NewSubscriptionSucceedAsync(Guid id);

        Task UpgradeSucceedAsync(Guid id);

        Task ExtendSucceedAsync(Guid id);

        Task PaymentFailedAsync(Guid id);

        Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionPaymentExcelDownloadDto input);

        Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    }
}
