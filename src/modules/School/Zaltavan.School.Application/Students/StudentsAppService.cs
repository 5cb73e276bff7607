using System;
using System.Threading.Tasks;
using Volo.Abp;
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
            var student = await _studentRepository.FirstOrDefaultAsync(x => x.AppUserId == userId);
            return student == null ? null : new StudentDto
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
}
