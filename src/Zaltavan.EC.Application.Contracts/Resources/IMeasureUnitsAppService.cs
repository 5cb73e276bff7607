/*
 * CRUD contract for measure units: a paged, filtered list through GetMeasureUnitsInput, fetch by
 * id, and create and update with separate DTOs that return MeasureUnitDto.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Zaltavan.EC.Resources.MeasureUnits;

namespace Zaltavan.EC.Resources;

public interface IMeasureUnitsAppService : IApplicationService
{
    Task<PagedResultDto<MeasureUnitDto>> GetListAsync(GetMeasureUnitsInput input);

    Task<MeasureUnitDto> GetAsync(Guid id);

    Task DeleteAsync(Guid id);

    Task<MeasureUnitDto> CreateAsync(MeasureUnitCreateDto input);

    Task<MeasureUnitDto> UpdateAsync(Guid id, MeasureUnitUpdateDto input);
}
