/*
 * Application service for subscription change records, guarded by the EC.SubscriptionChanges
 * policy. Reads pass the caller's filters to the subscription change repository and map the
 * results to DTOs, attaching creator user details where they exist. Create and update reject a
 * missing subscription id before touching the repository. A separate lookup pages through
 * subscriptions by display name so callers can pick one.
 */
using Zaltavan.EC.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Identity;
using Volo.Abp.Application.Services;

namespace Zaltavan.EC.Subscriptions;

/// <summary>
/// RemoteService(false) stops ABP from exposing this service as an automatic API controller. The
/// class-level policy applies to every method, and the Create, Edit and Delete policies are
/// required in addition to it.
/// </summary>
[RemoteService(false)]
[Authorize("EC.SubscriptionChanges")]
public class SubscriptionChangesAppService : ApplicationService, ISubscriptionChangesAppService
{
    private readonly ISubscriptionChangeRepository _subscriptionChangeRepository;
    private readonly IRepository<Subscription, Guid> _subscriptionRepository;
    private readonly IRepository<IdentityUser, Guid> _appUserRepository;

    public SubscriptionChangesAppService(
        ISubscriptionChangeRepository subscriptionChangeRepository,
        IRepository<Subscription, Guid> subscriptionRepository,
        IRepository<IdentityUser, Guid> appUserRepository)
    {
        _subscriptionChangeRepository = subscriptionChangeRepository;
        _subscriptionRepository = subscriptionRepository;
        _appUserRepository = appUserRepository;
    }

    public virtual async Task<PagedResultDto<SubscriptionChangeWithNavigationPropertiesDto>> GetListAsync(GetSubscriptionChangesInput input)
    {
        // The count and the page come from two repository calls with the same filters, so the
        // total covers every match regardless of skip and max.
        var totalCount = await _subscriptionChangeRepository.GetCountAsync(input.FilterText, input.ChangedTimeMin, input.ChangedTimeMax, input.Remark, input.State, input.ChangeReason, input.SubscriptionId);
        var items = await _subscriptionChangeRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.ChangedTimeMin, input.ChangedTimeMax, input.Remark, input.State, input.ChangeReason, input.SubscriptionId, input.Sorting, input.MaxResultCount, input.SkipCount);
        var dtos = ObjectMapper.Map<List<SubscriptionChangeWithNavigationProperties>, List<SubscriptionChangeWithNavigationPropertiesDto>>(items);

        // Each row that has a CreatorId costs one extra user query, so a page of 10 such rows
        // makes 10 more calls. Rows without a creator leave Creator unset.
        foreach (var dto in dtos)
        {
            if (dto.SubscriptionChange.CreatorId != null)
            {
                if (dto.SubscriptionChange.CreatorId != null)
                {
                    dto.Creator = ObjectMapper.Map<IdentityUser, IdentityUserDto>(await _appUserRepository.GetAsync(dto.SubscriptionChange.CreatorId.Value));
                }
            }
        }

        return new PagedResultDto<SubscriptionChangeWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = dtos
        };
    }

    public virtual async Task<SubscriptionChangeWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return ObjectMapper.Map<SubscriptionChangeWithNavigationProperties, SubscriptionChangeWithNavigationPropertiesDto>
            (await _subscriptionChangeRepository.GetWithNavigationPropertiesAsync(id));
    }

    /// <summary>
    /// ABP's repository GetAsync throws EntityNotFoundException when no record has this id.
    /// </summary>
    public virtual async Task<SubscriptionChangeDto> GetAsync(Guid id)
    {
        return ObjectMapper.Map<SubscriptionChange, SubscriptionChangeDto>(
            await _subscriptionChangeRepository.GetAsync(id));
    }

    public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetSubscriptionLookupAsync(LookupRequestDto input)
    {
        // The filter is applied only when it is not blank. It is a substring match on DisplayName,
        // and subscriptions with a null name are excluded.
        var query = (await _subscriptionRepository.GetQueryableAsync()).WhereIf
            (!string.IsNullOrWhiteSpace(input.Filter),
                x => x.DisplayName != null && x.DisplayName.Contains(input.Filter));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Subscription>();
        // The count runs on the filtered query without paging. For example, 45 matches with skip
        // 40 and max 10 return 5 items and a TotalCount of 45.
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Subscription>, List<LookupDto<Guid>>>(lookupData)
        };
    }

    [Authorize("EC.SubscriptionChanges.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _subscriptionChangeRepository.DeleteAsync(id);
    }

    [Authorize("EC.SubscriptionChanges.Create")]
    public virtual async Task<SubscriptionChangeDto> CreateAsync(SubscriptionChangeCreateDto input)
    {
        // An unset Guid equals Guid.Empty, which counts as a missing subscription and is rejected
        // with a localized message.
        if (input.SubscriptionId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subscription"]]);
        }

        var subscriptionChange = ObjectMapper.Map<SubscriptionChangeCreateDto, SubscriptionChange>(input);

        // The tenant comes from the current request context, not from the input. It is null when
        // no tenant is active.
        subscriptionChange.TenantId = CurrentTenant.Id;

        // autoSave flushes the insert at once, so the returned DTO reflects the saved entity.
        subscriptionChange = await _subscriptionChangeRepository.InsertAsync(subscriptionChange, autoSave: true);
        return ObjectMapper.Map<SubscriptionChange, SubscriptionChangeDto>(subscriptionChange);
    }

    [Authorize("EC.SubscriptionChanges.Edit")]
    public virtual async Task<SubscriptionChangeDto> UpdateAsync(Guid id, SubscriptionChangeUpdateDto input)
    {
        if (input.SubscriptionId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subscription"]]);
        }

        // The existing entity is loaded first, throwing if the id is unknown. The input is then
        // mapped onto it in place, so fields that are absent from the update DTO keep their stored
        // values.
        var subscriptionChange = await _subscriptionChangeRepository.GetAsync(id);
        ObjectMapper.Map(input, subscriptionChange);
        subscriptionChange = await _subscriptionChangeRepository.UpdateAsync(subscriptionChange);

        return ObjectMapper.Map<SubscriptionChange, SubscriptionChangeDto>(subscriptionChange);
    }
}
