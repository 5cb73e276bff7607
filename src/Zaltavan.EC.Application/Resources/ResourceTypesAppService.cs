/*
 * Application service for resource types, shaped like the category service: a paged filtered list,
 * a single fetch, and create, update and delete through IResourceTypeRepository with ObjectMapper.
 * The EC.ResourceTypes policy covers every method, and delete, create and edit each add their own
 * policy. Create stamps the current tenant and saves immediately; update loads the stored type and
 * maps the input over it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.EC.Resources;

[RemoteService(IsEnabled = false)]
[Authorize("EC.ResourceTypes")]
public class ResourceTypesAppService : ApplicationService, IResourceTypesAppService
{
    private readonly IResourceTypeRepository _resourceTypeRepository;

    public ResourceTypesAppService(IResourceTypeRepository resourceTypeRepository)
    {
        _resourceTypeRepository = resourceTypeRepository;
    }

    public virtual async Task<PagedResultDto<ResourceTypeDto>> GetListAsync(GetResourceTypesInput input)
    {
        // Count and page share the filter arguments, including the IsMustBeSubscribed flag and the
        // display-order range, but only the list call gets sorting and paging, so TotalCount
        // counts all matches.
        var totalCount = await _resourceTypeRepository.GetCountAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.Description, input.IsMustBeSubscribed, input.DisplayOrderMin, input.DisplayOrderMax);
        var items = await _resourceTypeRepository.GetListAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.Description, input.IsMustBeSubscribed, input.DisplayOrderMin, input.DisplayOrderMax, input.Sorting, input.MaxResultCount, input.SkipCount);
        return new PagedResultDto<ResourceTypeDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<System.Collections.Generic.List<ResourceType>, System.Collections.Generic.List<ResourceTypeDto>>(items)
        };
    }

    public virtual async Task<ResourceTypeDto> GetAsync(Guid id)
    {
        return ObjectMapper.Map<ResourceType, ResourceTypeDto>(
            await _resourceTypeRepository.GetAsync(id));
    }

    [Authorize("EC.ResourceTypes.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _resourceTypeRepository.DeleteAsync(id);
    }

    [Authorize("EC.ResourceTypes.Create")]
    public virtual async Task<ResourceTypeDto> CreateAsync(ResourceTypeCreateDto input)
    {
        var resourceType = ObjectMapper.Map<ResourceTypeCreateDto, ResourceType>(input);

        // Set after mapping, so the tenant always comes from the current context, never from the
        // DTO.
        resourceType.TenantId = CurrentTenant.Id;

        // autoSave commits right away, so the returned DTO is mapped from the saved entity and
        // save errors appear here.
        resourceType = await _resourceTypeRepository.InsertAsync(resourceType, autoSave: true);

        return ObjectMapper.Map<ResourceType, ResourceTypeDto>(resourceType);
    }

    [Authorize("EC.ResourceTypes.Edit")]
    public virtual async Task<ResourceTypeDto> UpdateAsync(Guid id, ResourceTypeUpdateDto input)
    {

        var resourceType = await _resourceTypeRepository.GetAsync(id);
        // Input is copied onto the loaded entity, which is then handed to UpdateAsync; the id
        // argument chooses which entity changes.
        ObjectMapper.Map(input, resourceType);
        resourceType = await _resourceTypeRepository.UpdateAsync(resourceType);

        return ObjectMapper.Map<ResourceType, ResourceTypeDto>(resourceType);
    }
}
