/*
 * Holds the student-list filters, each used only when set, and the wrapper that carries each
 * listed student.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.School.Students
{
    public class GetStudentsInput : PagedResultRequestDto
    {
        public bool? IsActive { get; set; }

        public Guid? GradeId { get; set; }
    }

    public class StudentWithNavigationPropertiesDto
    {
        public StudentDto Student { get; set; } = null!;
    }
}
