/*
 * Serves plain CRUD for resource types under api/app/resource-types, forwarding each bound request
 * to IResourceTypesAppService. Query-string input drives listing, JSON bodies carry create and
 * update values, and the route supplies ids. The controller implements the service interface, so
 * both must stay in step.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Resources;

[Area("app")]
[Route("api/app/resource-types")]
public class ResourceTypeController : ControllerBase, IResourceTypesAppService
{
    protected IResourceTypesAppService _resourceTypesAppService;

    public ResourceTypeController(IResourceTypesAppService resourceTypesAppService)
    {
        _resourceTypesAppService = resourceTypesAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<ResourceTypeDto>> GetListAsync([FromQuery] GetResourceTypesInput input)
    {
        return _resourceTypesAppService.GetListAsync(input);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<ResourceTypeDto> GetAsync(Guid id)
    {
        return _resourceTypesAppService.GetAsync(id);
    }

    [HttpPost]
    public virtual Task<ResourceTypeDto> CreateAsync([FromBody] ResourceTypeCreateDto input)
    {
        return _resourceTypesAppService.CreateAsync(input);
    }

    [HttpPut]
    [Route("{id}")]
    public virtual Task<ResourceTypeDto> UpdateAsync(Guid id, [FromBody] ResourceTypeUpdateDto input)
    {
        return _resourceTypesAppService.UpdateAsync(id, input);
    }

    /// <summary>
    /// A DELETE on the {id} path with no body; the service decides what deleting means.
    /// </summary>
    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _resourceTypesAppService.DeleteAsync(id);
    }
}
