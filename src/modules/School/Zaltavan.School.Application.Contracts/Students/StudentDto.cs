/*
 * Carries the student fields the EC code reads. The student service copies each of them from the
 * entity, which also has a grade id that is not carried here.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.School.Students
{
    public class StudentDto : EntityDto<Guid>
    {
        public string Name { get; set; } = null!;

        public string? FullName { get; set; }

        public string? SerialNumber { get; set; }

        public string? PhoneNumber { get; set; }

        public bool IsActive { get; set; }

        public Guid? AppUserId { get; set; }

        public DateTime? CheckOutDate { get; set; }
    }
}
