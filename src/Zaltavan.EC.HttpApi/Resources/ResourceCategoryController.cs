/*
 * Serves plain CRUD for resource categories under api/app/resource-categories, each action handing
 * its bound input straight to IResourceCategoriesAppService and returning that service's task.
 * Paging and filters bind from the query string, create and update payloads from JSON bodies, and
 * ids from the route. Because the controller implements the service interface, a member added to
 * it must also be added here.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Resources;

[Area("app")]
[Route("api/app/resource-categories")]
public class ResourceCategoryController : ControllerBase, IResourceCategoriesAppService
{
    protected IResourceCategoriesAppService _resourceCategoriesAppService;

    public ResourceCategoryController(IResourceCategoriesAppService resourceCategoriesAppService)
    {
        _resourceCategoriesAppService = resourceCategoriesAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<ResourceCategoryDto>> GetListAsync([FromQuery] GetResourceCategoriesInput input)
    {
        return _resourceCategoriesAppService.GetListAsync(input);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<ResourceCategoryDto> GetAsync(Guid id)
    {
        return _resourceCategoriesAppService.GetAsync(id);
    }

    [HttpPost]
    public virtual Task<ResourceCategoryDto> CreateAsync([FromBody] ResourceCategoryCreateDto input)
    {
        return _resourceCategoriesAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<ResourceCategoryDto> UpdateAsync(Guid id, [FromBody] ResourceCategoryUpdateDto input)
    {
        return _resourceCategoriesAppService.UpdateAsync(id, input);
    }

    /// <summary>
    /// Returns no body; whatever checks apply to the deletion happen in the service.
    /// </summary>
    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _resourceCategoriesAppService.DeleteAsync(id);
    }
}
