/*
 * Declares the application service for subscription items. It covers filtered listing and a
 * summary over the same GetSubscriptionItemsInput, reads, and lookups for subscriptions, payments,
 * resources, categories and types. It also covers creation one at a time or as a batch, single and
 * bulk updates, consumption and its undo, and Excel export.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions
{
    public interface ISubscriptionItemsAppService : IApplicationService
    {
        Task<PagedResultDto<SubscriptionItemWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionItemsInput input);

        Task<SubscriptionItemSummaryDto> GetSummaryAsync(GetSubscriptionItemsInput input);

        Task<SubscriptionItemWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);

        Task<SubscriptionItemDto> GetAsync(Guid id);

        Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync(LookupRequestDto input);

        Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionPaymentLookupAsync(LookupRequestDto input);

        Task<PagedResultDto<LookupDto<Guid>>> GetResourceLookupAsync(LookupRequestDto input);

        Task<PagedResultDto<LookupDto<Guid>>> GetResourceCategoryLookupAsync(LookupRequestDto input);

        Task<PagedResultDto<LookupDto<Guid>>> GetResourceTypeLookupAsync(LookupRequestDto input);

        Task DeleteAsync(Guid id);

        Task<SubscriptionItemDto> CreateAsync(SubscriptionItemCreateDto input);

        /// <summary>
        /// BatchCreateAsync returns an int, as BulkUpdateAsync and BulkConsumeAsync do, rather than
        /// the created items. IsExistingAsync takes the same pair of subscription id and optional
        /// payment id as the batch input.
        /// </summary>
        Task<int> BatchCreateAsync(SubscriptionItemBatchCreateDto input);

        Task<bool> IsExistingAsync(SubscriptionItemExistingDto input);

        Task<SubscriptionItemDto> UpdateAsync(Guid id, SubscriptionItemUpdateDto input);

        /// <summary>
        /// BulkUpdateAsync receives its ids as one string, while BulkConsumeAsync reads them from
        /// the Ids list inside its input.
        /// </summary>
        Task<int> BulkUpdateAsync(string ids, SubscriptionItemBulkUpdateDto input);

        /// <summary>
        /// This is keyed by a subscription id, not an item id, and returns a single item.
        /// </summary>
        Task<SubscriptionItemDto> GetConsumingSubscriptionItemAsync(Guid subscriptionId);

        Task<SubscriptionItemDto> ConsumeAsync(Guid id, SubscriptionItemConsumeDto input);

        Task<int> BulkConsumeAsync(SubscriptionItemBulkConsumeDto input);

        /// <summary>
        /// The item id arrives twice: once as the id parameter and once as SubscriptionItemId in
        /// the input.
        /// </summary>
        Task<SubscriptionItemDto> UndoConsumeAsync(Guid id, SubscriptionItemUndoConsumeDto input);

        Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubscriptionItemExcelDownloadDto input);

        Task<DownloadTokenResultDto> GetDownloadTokenAsync();
    }
}
