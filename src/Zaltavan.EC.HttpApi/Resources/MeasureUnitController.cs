/*
 * Serves plain CRUD for measure units under api/app/measure-units by forwarding each bound request
 * to IMeasureUnitsAppService. List filters and paging come from the query string, create and
 * update values from the JSON body, and ids from the route. The controller implements the service
 * interface itself, so every member of that interface has a matching action here.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Dtos;
using Zaltavan.EC.Resources.MeasureUnits;

namespace Zaltavan.EC.Resources;

[Area("app")]
[Route("api/app/measure-units")]
public class MeasureUnitController : ControllerBase, IMeasureUnitsAppService
{
    protected IMeasureUnitsAppService _measureUnitsAppService;

    public MeasureUnitController(IMeasureUnitsAppService measureUnitsAppService)
    {
        _measureUnitsAppService = measureUnitsAppService;
    }

    [HttpGet]
    public virtual Task<PagedResultDto<MeasureUnitDto>> GetListAsync([FromQuery] GetMeasureUnitsInput input)
    {
        return _measureUnitsAppService.GetListAsync(input);
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<MeasureUnitDto> GetAsync(Guid id)
    {
        return _measureUnitsAppService.GetAsync(id);
    }

    [HttpPost]
    public virtual Task<MeasureUnitDto> CreateAsync([FromBody] MeasureUnitCreateDto input)
    {
        return _measureUnitsAppService.CreateAsync(input);
    }

    /// <summary>
    /// The id is taken only from the route and the new values only from the body; both go to the
    /// service separately.
    /// </summary>
    [HttpPut]
    [Route("{id}")]
    public virtual Task<MeasureUnitDto> UpdateAsync(Guid id, [FromBody] MeasureUnitUpdateDto input)
    {
        return _measureUnitsAppService.UpdateAsync(id, input);
    }

    [HttpDelete]
    [Route("{id}")]
    public virtual Task DeleteAsync(Guid id)
    {
        return _measureUnitsAppService.DeleteAsync(id);
    }
}
