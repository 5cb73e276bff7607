/*
 * Lists, reads, creates, updates and deletes measure units through the measure unit repository,
 * using the ABP object mapper to convert between the entity and its DTOs. The class-level
 * attribute requires the default measure-unit permission for every method. Create, edit and delete
 * each also require their own permission. The repository is the only state the service holds.
 */
using Zaltavan.EC.Localization;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Users;
using Volo.Abp.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Zaltavan.EC.Permissions;
using Zaltavan.EC.Resources;
using Zaltavan.EC.Resources.MeasureUnits;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using Volo.Abp.Content;
using Zaltavan.School.Grades;


namespace Zaltavan.EC.Resources
{
    /// <summary>
    /// RemoteService(IsEnabled = false) stops ABP from exposing this service as an automatic HTTP
    /// API controller.
    /// </summary>
    [RemoteService(IsEnabled = false)]
    [Authorize(ECPermissions.MeasureUnits.Default)]
    public class MeasureUnitsAppService
        : ApplicationService , IMeasureUnitsAppService
    {
        private readonly IMeasureUnitRepository _measureUnitRepository;

        public MeasureUnitsAppService(IMeasureUnitRepository measureUnitRepository)
        {
            _measureUnitRepository = measureUnitRepository;
       
        }

        public virtual async Task<PagedResultDto<MeasureUnitDto>> GetListAsync(GetMeasureUnitsInput input)
        {   
            // The count and the page use the same filter arguments. TotalCount therefore covers
            // all matches, while Items holds only the page picked by Sorting, SkipCount and
            // MaxResultCount. For example, 45 matches with SkipCount 20 and MaxResultCount 10 give
            // TotalCount 45 and 10 items.
            var totalCount = await _measureUnitRepository.GetCountAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.Description, input.DisplayOrderMin, input.DisplayOrderMax);
            var items = await _measureUnitRepository.GetListAsync(input.FilterText, input.Name, input.DisplayName, input.Alias, input.Description, input.DisplayOrderMin, input.DisplayOrderMax, input.Sorting, input.MaxResultCount, input.SkipCount);
            return new PagedResultDto<MeasureUnitDto>
            {
                TotalCount = totalCount,
                Items = ObjectMapper.Map<List<MeasureUnit>, List<MeasureUnitDto>>(items)
            };
        }

        public virtual async Task<MeasureUnitDto> GetAsync(Guid id)
        {

            // The repository's GetAsync throws EntityNotFoundException when no entity has this id,
            // so the caller gets an error rather than null.
            return ObjectMapper.Map<MeasureUnit, MeasureUnitDto>(await _measureUnitRepository.GetAsync(id));
        }

        [Authorize(ECPermissions.MeasureUnits.Delete)]
        public virtual async Task DeleteAsync(Guid id)
        {
            await _measureUnitRepository.DeleteAsync(id);
        }

        [Authorize(ECPermissions.MeasureUnits.Create)]
        public virtual async Task<MeasureUnitDto> CreateAsync(MeasureUnitCreateDto input)
        {
            var measureUnit = ObjectMapper.Map<MeasureUnitCreateDto, MeasureUnit>(input);
            // The tenant comes from the current context, not from the input, and is null when no
            // tenant is active.
            measureUnit.TenantId = CurrentTenant.Id;

            // autoSave: true saves the insert at once instead of at the end of the unit of work,
            // and the returned entity is the one mapped back.
            measureUnit = await _measureUnitRepository.InsertAsync(measureUnit, autoSave: true);


            return ObjectMapper.Map<MeasureUnit, MeasureUnitDto>(measureUnit);
        }

        [Authorize(ECPermissions.MeasureUnits.Edit)]
        public virtual async Task<MeasureUnitDto> UpdateAsync(Guid id,MeasureUnitUpdateDto input)
        {

            var measureUnit = await _measureUnitRepository.GetAsync(id);
            // Maps the update DTO onto the loaded entity instead of creating a new one, so the
            // stored entity with this id is what gets updated.
            ObjectMapper.Map(input, measureUnit);
            measureUnit = await _measureUnitRepository.UpdateAsync(measureUnit);

            return ObjectMapper.Map<MeasureUnit, MeasureUnitDto>(measureUnit);
        }



    }
}
