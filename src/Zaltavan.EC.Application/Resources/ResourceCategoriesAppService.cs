/*
 * Application service for resource categories: a paged filtered list, a single fetch, and create,
 * update and delete, each going through IResourceCategoryRepository and mapping with ObjectMapper.
 * Every method needs the EC.ResourceCategories policy, and delete, create and edit each need their
 * own policy as well. Create stamps the current tenant and saves at once, while update loads the
 * stored entity and maps the input over it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.EC.Resources;

/// <summary>
/// With remote service disabled, ABP does not expose this class as an auto API controller; the
/// class policy and any method policy must both pass.
/// </summary>
[RemoteService(IsEnabled = false)]
[Authorize("EC.ResourceCategories")]
public class ResourceCategoriesAppService : ApplicationService, IResourceCategoriesAppService
{
    private readonly IResourceCategoryRepository _resourceCategoryRepository;

    public ResourceCategoriesAppService(IResourceCategoryRepository resourceCategoryRepository)
    {
        _resourceCategoryRepository = resourceCategoryRepository;
    }

    public virtual async Task<PagedResultDto<ResourceCategoryDto>> GetListAsync(GetResourceCategoriesInput input)
    {
        // The count takes the same filters but no sorting or paging, so TotalCount is every match;
        // e.g. 45 matches with SkipCount 40 and MaxResultCount 10 give 5 items and TotalCount 45.
        var totalCount = await _resourceCategoryRepository.GetCountAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.Description, input.DisplayOrderMin, input.DisplayOrderMax, input.ParentId);
        var items = await _resourceCategoryRepository.GetListAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.Description, input.DisplayOrderMin, input.DisplayOrderMax, input.ParentId, input.Sorting, input.MaxResultCount, input.SkipCount);
        return new PagedResultDto<ResourceCategoryDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<System.Collections.Generic.List<ResourceCategory>, System.Collections.Generic.List<ResourceCategoryDto>>(items)
        };
    }

    public virtual async Task<ResourceCategoryDto> GetAsync(Guid id)
    {
        return ObjectMapper.Map<ResourceCategory, ResourceCategoryDto>(
            await _resourceCategoryRepository.GetAsync(id));
    }

    [Authorize("EC.ResourceCategories.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _resourceCategoryRepository.DeleteAsync(id);
    }

    [Authorize("EC.ResourceCategories.Create")]
    public virtual async Task<ResourceCategoryDto> CreateAsync(ResourceCategoryCreateDto input)
    {
        var resourceCategory = ObjectMapper.Map<ResourceCategoryCreateDto, ResourceCategory>(input);

        // The tenant is set after mapping, so the create DTO cannot choose it; on the host side
        // CurrentTenant.Id is null.
        resourceCategory.TenantId = CurrentTenant.Id;

        // autoSave writes the insert immediately, so save failures surface inside this call rather
        // than later.
        resourceCategory = await _resourceCategoryRepository.InsertAsync(resourceCategory, autoSave: true);

        return ObjectMapper.Map<ResourceCategory, ResourceCategoryDto>(resourceCategory);
    }

    [Authorize("EC.ResourceCategories.Edit")]
    public virtual async Task<ResourceCategoryDto> UpdateAsync(Guid id, ResourceCategoryUpdateDto input)
    {

        var resourceCategory = await _resourceCategoryRepository.GetAsync(id);
        // Maps into the loaded instance rather than building a new entity, so the entity keeps its
        // id and any member the mapping does not copy.
        ObjectMapper.Map(input, resourceCategory);
        resourceCategory = await _resourceCategoryRepository.UpdateAsync(resourceCategory);

        return ObjectMapper.Map<ResourceCategory, ResourceCategoryDto>(resourceCategory);
    }
}
