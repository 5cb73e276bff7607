/*
 * Resource service contract: CRUD, plus a list and a single fetch that bundle each resource with
 * its type, category and measure unit, and lookups that fill those three pickers.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Resources;

public interface IResourcesAppService : IApplicationService
{
    Task<PagedResultDto<ResourceWithNavigationPropertiesDto>> GetListAsync(GetResourcesInput input);

    Task<ResourceWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id);

    Task<ResourceDto> GetAsync(Guid id);

    Task<PagedResultDto<LookupDto<Guid>>> GetResourceTypeLookupAsync(LookupRequestDto input);

    /// <summary>
    /// Category and measure unit lookups use Guid? keys because a resource may have neither; type
    /// lookup keys are plain Guid.
    /// </summary>
    Task<PagedResultDto<LookupDto<Guid?>>> GetResourceCategoryLookupAsync(LookupRequestDto input);

    Task<PagedResultDto<LookupDto<Guid?>>> GetMeasureUnitLookupAsync(LookupRequestDto input);

    Task DeleteAsync(Guid id);

    Task<ResourceDto> CreateAsync(ResourceCreateDto input);

    Task<ResourceDto> UpdateAsync(Guid id, ResourceUpdateDto input);
}
