/*
 * Declares the two student reads: by linked user id, which is null when no student matches, and a
 * filtered, paged list.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Zaltavan.School.Students
{
    public interface IStudentsAppService : IApplicationService
    {
        Task<StudentDto?> GetByUserAsync(Guid userId);

        Task<PagedResultDto<StudentWithNavigationPropertiesDto>> GetListAsync(GetStudentsInput input);
    }
}
