/*
 * Serves resources under api/app/resources by forwarding each request to IResourcesAppService.
 * Listing and the with-navigation-properties read return resources together with their related
 * entities, the plain {id} read returns a ResourceDto, and three lookup endpoints feed pickers for
 * type, category and measure unit. Create, update and delete follow the same pattern as the other
 * CRUD controllers. The class implements the service interface, so its action signatures must
 * match that interface exactly.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Dtos;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Resources;

[Area("app")]
[Route("api/app/resources")]
public class ResourceController : ControllerBase, IResourcesAppService
{
    protected IResourcesAppService _resourcesAppService;

    public ResourceController(IResourcesAppService resourcesAppService)
    {
        _resourcesAppService = resourcesAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<ResourceWithNavigationPropertiesDto>> GetListAsync([FromQuery] GetResourcesInput input)
    {
        return _resourcesAppService.GetListAsync(input);
    }

    /// <summary>
    /// The literal with-navigation-properties segment gives this route a different shape from the
    /// plain {id} GET, which returns only a ResourceDto.
    /// </summary>
    [HttpGet]
    [Route("with-navigation-properties/{id}")]
    public virtual Task<ResourceWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
    {
        return _resourcesAppService.GetWithNavigationPropertiesAsync(id);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<ResourceDto> GetAsync(Guid id)
    {
        return _resourcesAppService.GetAsync(id);
    }

    [HttpGet]
    [Route("resource-type-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid>>> GetResourceTypeLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _resourcesAppService.GetResourceTypeLookupAsync(input);
    }

    /// <summary>
    /// Category and measure-unit lookups are keyed by Guid? while the resource-type lookup uses
    /// Guid, following the interface signatures this class must match.
    /// </summary>
    [HttpGet]
    [Route("resource-category-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid?>>> GetResourceCategoryLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _resourcesAppService.GetResourceCategoryLookupAsync(input);
    }

    [HttpGet]
    [Route("measure-unit-lookup")]
    public virtual Task<PagedResultDto<LookupDto<Guid?>>> GetMeasureUnitLookupAsync([FromQuery] LookupRequestDto input)
    {
        return _resourcesAppService.GetMeasureUnitLookupAsync(input);
    }

    [HttpPost]
    public virtual Task<ResourceDto> CreateAsync([FromBody] ResourceCreateDto input)
    {
        return _resourcesAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<ResourceDto> UpdateAsync(Guid id, [FromBody] ResourceUpdateDto input)
    {
        return _resourcesAppService.UpdateAsync(id, input);
    }

    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _resourcesAppService.DeleteAsync(id);
    }
}
