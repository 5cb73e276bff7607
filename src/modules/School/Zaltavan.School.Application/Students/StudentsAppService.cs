/*
 * Serves the student reads from the student repository: finding the student linked to a user, and
 * listing a filtered page of students sorted by name. Both paths map entities through the one
 * ToDto helper, so single and listed results carry the same fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.School.Students
{
    /// <summary>
    /// Reads student rows for the EC services (the School module's own service is not rebuilt).
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public class StudentsAppService : ApplicationService, IStudentsAppService
    {
        protected IRepository<Student, Guid> _studentRepository;

        public StudentsAppService(IRepository<Student, Guid> studentRepository)
        {
            _studentRepository = studentRepository;
        }

        /// <summary>The student linked to the user, or null.</summary>
        public virtual async Task<StudentDto?> GetByUserAsync(Guid userId)
        {
            // No order is given, so if several students share the user id, the row the database
            // returns first is the one used.
            var student = await _studentRepository.FirstOrDefaultAsync(x => x.AppUserId == userId);
            return student == null ? null : ToDto(student);
        }

        /// <summary>A page of the students, by name, filtered by active state and grade when given.</summary>
        public virtual async Task<PagedResultDto<StudentWithNavigationPropertiesDto>> GetListAsync(GetStudentsInput input)
        {
            var query = (await _studentRepository.GetQueryableAsync())
                .WhereIf(input.IsActive.HasValue, x => x.IsActive == input.IsActive)
                .WhereIf(input.GradeId.HasValue, x => x.GradeId == input.GradeId);
            // Counting before paging makes TotalCount every match. With 25 active students,
            // SkipCount 20 and MaxResultCount 10 give 5 items and TotalCount 25.
            var totalCount = await AsyncExecuter.CountAsync(query);
            var students = await AsyncExecuter.ToListAsync(query.OrderBy(x => x.Name).PageBy(input.SkipCount, input.MaxResultCount));
            return new PagedResultDto<StudentWithNavigationPropertiesDto>(totalCount,
                students.Select(x => new StudentWithNavigationPropertiesDto { Student = ToDto(x) }).ToList());
        }

        /// <summary>
        /// Copies every field StudentDto has. The entity's GradeId has no place in the DTO and is
        /// used only for filtering.
        /// </summary>
        private static StudentDto ToDto(Student student) => new()
        {
            Id = student.Id,
            Name = student.Name,
            FullName = student.FullName,
            SerialNumber = student.SerialNumber,
            PhoneNumber = student.PhoneNumber,
            IsActive = student.IsActive,
            AppUserId = student.AppUserId,
            CheckOutDate = student.CheckOutDate
        };
    }
}
