/*
 * Declares the lookup of a tenant's current grade, which gives null when no grade is ongoing.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Zaltavan.School.Grades
{
    public interface IGradeAppService : IApplicationService
    {
        Task<GradeDto?> GetOnGoingGradeAsync(Guid? tenantId);
    }
}
