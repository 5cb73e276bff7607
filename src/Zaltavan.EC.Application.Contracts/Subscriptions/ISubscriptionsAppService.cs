/*
 * Declares the application service for subscriptions. It covers listing and Excel export through
 * the same GetSubscriptionsInput, reads with navigation data, and lookups for resources, resource
 * types and users. It also has create, update and delete, plus calls for change reasons, the
 * latest change and the prerequisites for extending a subscription.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionsAppService : IApplicationService
    {
        Task<PagedResultDto<SubscriptionWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionsInput input);

        Task<FileDto> GetListToExcelAsync(GetSubscriptionsInput input);

        Task<SubscriptionWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);

        Task<SubscriptionDto> GetAsync(Guid id);

        Task<PagedResultDto<LookupDto<Guid>>> GetResourceLookupAsync(LookupRequestDto input);

        /// <summary>
        /// This lookup returns LookupDto of nullable Guid, unlike the other lookups. That matches
        /// the nullable ResourceTypeId on SubscriptionDto.
        /// </summary>
        Task<PagedResultDto<LookupDto<Guid?>>> GetResourceTypeLookupAsync(LookupRequestDto input);

        Task<PagedResultDto<LookupDto<Guid>>> GetAppUserLookupAsync(LookupRequestDto input);

        Task DeleteAsync(Guid id);

        Task<SubscriptionDto> CreateAsync(SubscriptionCreateDto input);

        Task<SubscriptionDto> UpdateAsync(Guid id, SubscriptionUpdateDto input);

        /// <summary>
        /// This call is synchronous. It takes the state as a raw int, not the SubscriptionStatus
        /// enum, along with an optional selected reason id.
        /// </summary>
        SubscriptionChangeReasonsOutput GetChangeReasons(int stateId, int? selectedReasonId);

        Task<SubscriptionChangeDto> GetLatestChangeAsync(Guid id);

        Task<ExtendSubscriptionDto> GetExtendSubscriptionPrerequisiteAsync(Guid id);
    }
}
