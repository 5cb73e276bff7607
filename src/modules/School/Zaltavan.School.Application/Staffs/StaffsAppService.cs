/*
 * Reads one staff row by id and copies its name, phone and active flag into a StaffDto, for
 * in-process callers only because its remote service is disabled.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.School.Staffs
{
    /// <summary>
    /// Reads staff rows for the EC services (the School module's own service is not rebuilt).
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public class StaffsAppService : ApplicationService, IStaffsAppService
    {
        protected IRepository<Staff, Guid> _staffRepository;

        public StaffsAppService(IRepository<Staff, Guid> staffRepository)
        {
            _staffRepository = staffRepository;
        }

        public virtual async Task<StaffDto> GetAsync(Guid id)
        {
            // The repository's GetAsync throws EntityNotFoundException for an unknown id, and the
            // web layer answers that with 404 instead of returning null.
            var staff = await _staffRepository.GetAsync(id);

            return new StaffDto
            {
                Id = staff.Id,
                Name = staff.Name,
                PhoneNumber = staff.PhoneNumber,
                IsActive = staff.IsActive
            };
        }
    }
}
