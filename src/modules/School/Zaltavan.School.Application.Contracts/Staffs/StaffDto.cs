/*
 * Carries a staff member's name, phone and active flag, each of which the staff service copies
 * from the row.
 */
using System;
using Volo.Abp.Application.Dtos;

namespace Zaltavan.School.Staffs
{
    public class StaffDto : EntityDto<Guid>
    {
        public string Name { get; set; } = null!;

        public string? PhoneNumber { get; set; }

        public bool IsActive { get; set; }
    }
}
