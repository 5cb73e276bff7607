/*
 * Declares the application service for a subscription's change history. It offers paged listing
 * with navigation data, single reads, a subscription lookup, and create, update and delete. As an
 * IApplicationService, it can be exposed by ABP as an HTTP API.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionChangesAppService : IApplicationService
    {
        Task<PagedResultDto<SubscriptionChangeWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionChangesInput input);

        Task<SubscriptionChangeWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);

        Task<SubscriptionChangeDto> GetAsync(Guid id);

        Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync(LookupRequestDto input);

        Task DeleteAsync(Guid id);

        Task<SubscriptionChangeDto> CreateAsync(SubscriptionChangeCreateDto input);

        Task<SubscriptionChangeDto> UpdateAsync(Guid id, SubscriptionChangeUpdateDto input);
    }
}
