/*
 * CRUD contract for resource types, which every resource needs: ResourceCreateDto takes a
 * non-nullable ResourceTypeId, while category and measure unit stay optional.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Zaltavan.EC.Resources;

public interface IResourceTypesAppService : IApplicationService
{
    Task<PagedResultDto<ResourceTypeDto>> GetListAsync(GetResourceTypesInput input);

    Task<ResourceTypeDto> GetAsync(Guid id);

    Task DeleteAsync(Guid id);

    Task<ResourceTypeDto> CreateAsync(ResourceTypeCreateDto input);

    Task<ResourceTypeDto> UpdateAsync(Guid id, ResourceTypeUpdateDto input);
}
