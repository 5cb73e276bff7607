/*
 * Declares the service for the observers recorded on subscription items. It mirrors the item
 * change service: paged listing with navigation data, single reads, a subscription item lookup,
 * and create, update and delete. It also has an Excel export as IRemoteStreamContent and a
 * download token call. DeleteAllAsync takes the same filter input as GetListAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionItemObserversAppService : IApplicationService
    {
        Task<PagedResultDto<SubscriptionItemObserverWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionItemObserversInput input);

        Task<SubscriptionItemObserverWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);

        Task<SubscriptionItemObserverDto> GetAsync(Guid id);

        Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionItemLookupAsync(LookupRequestDto input);

        Task DeleteAsync(Guid id);

        Task<SubscriptionItemObserverDto> CreateAsync(SubscriptionItemObserverCreateDto input);

        Task<SubscriptionItemObserverDto> UpdateAsync(Guid id, SubscriptionItemObserverUpdateDto input);

        Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionItemObserverExcelDownloadDto input);

        /// <summary>
        /// DeleteByIdsAsync takes its ids as a typed List of Guid. BulkUpdateAsync on the items
        /// service instead takes its ids as one string.
        /// </summary>
        Task DeleteByIdsAsync(List<Guid> subscriptionitemobserverIds);

        Task DeleteAllAsync(GetSubscriptionItemObserversInput input);

        Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    }
}
