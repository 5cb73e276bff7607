/*
 * Declares reading one staff member by its id as a StaffDto.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Zaltavan.School.Staffs
{
    public interface IStaffsAppService : IApplicationService
    {
        Task<StaffDto> GetAsync(Guid id);
    }
}
