using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.School.Grades
{
    /// <summary>
    /// Reads grade rows for the EC services (the School module's own service is not rebuilt).
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public class GradeAppService : ApplicationService, IGradeAppService
    {
        protected IRepository<Grade, Guid> _gradeRepository;

        public GradeAppService(IRepository<Grade, Guid> gradeRepository)
        {
            _gradeRepository = gradeRepository;
        }

        /// <summary>The tenant's grade whose days include today (the latest begun if several), or null.</summary>
        public virtual async Task<GradeDto?> GetOnGoingGradeAsync(Guid? tenantId)
        {
            using (CurrentTenant.Change(tenantId))
            {
                var today = Clock.Now.Date;
                var grade = await AsyncExecuter.FirstOrDefaultAsync((await _gradeRepository.GetQueryableAsync())
                    .Where(x => x.BeginDate <= today && x.EndDate >= today)
                    .OrderByDescending(x => x.BeginDate));
                return grade == null ? null : new GradeDto { Id = grade.Id };
            }
        }
    }
}
