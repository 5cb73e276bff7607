/*
 * Declares the service for subscription item change records. It has the list, read, lookup,
 * create, update and delete set found on the subscription changes service. It adds an Excel export
 * returned as IRemoteStreamContent, deletion by a list of Guids, deletion driven by a list filter,
 * and a download token call. DeleteAllAsync takes the same GetSubscriptionItemChangesInput that
 * GetListAsync takes, so one filter type drives both listing and bulk deletion.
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
    public interface ISubscriptionItemChangesAppService : IApplicationService
    {
        Task<PagedResultDto<SubscriptionItemChangeWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionItemChangesInput input);

        Task<SubscriptionItemChangeWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);

        Task<SubscriptionItemChangeDto> GetAsync(Guid id);

        Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionItemLookupAsync(LookupRequestDto input);

        Task DeleteAsync(Guid id);

        Task<SubscriptionItemChangeDto> CreateAsync(SubscriptionItemChangeCreateDto input);

        Task<SubscriptionItemChangeDto> UpdateAsync(Guid id, SubscriptionItemChangeUpdateDto input);

        Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionItemChangeExcelDownloadDto input);

        Task DeleteByIdsAsync(List<Guid> subscriptionitemchangeIds);

        Task DeleteAllAsync(GetSubscriptionItemChangesInput input);

        Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    }
}
