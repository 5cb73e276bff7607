/*
 * CRUD contract for resource categories. Categories can nest, since the update DTO carries an
 * optional ParentId. Reads, creates and updates return ResourceCategoryDto.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Zaltavan.EC.Resources;

public interface IResourceCategoriesAppService : IApplicationService
{
    Task<PagedResultDto<ResourceCategoryDto>> GetListAsync(GetResourceCategoriesInput input);

    Task<ResourceCategoryDto> GetAsync(Guid id);

    Task DeleteAsync(Guid id);

    Task<ResourceCategoryDto> CreateAsync(ResourceCategoryCreateDto input);

    Task<ResourceCategoryDto> UpdateAsync(Guid id, ResourceCategoryUpdateDto input);
}
