/*
 * Declares the paged contact-person query and its input and result shapes. The implementing
 * service orders the page with primary contacts first and wraps each contact in a navigation DTO.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Zaltavan.School.Contacts
{
    public interface IContactPersonAppService : IApplicationService
    {
        Task<PagedResultDto<ContactPersonWithNavigationPropertiesDto>> GetListAsync(GetContactPersonsInput input);
    }

    public class GetContactPersonsInput : PagedAndSortedResultRequestDto
    {
        /// <summary>
        /// Each filter is applied only when it has a value, so a null StudentId or IsPrimary
        /// matches every contact.
        /// </summary>
        public Guid? StudentId { get; set; }

        public bool? IsPrimary { get; set; }
    }

    public class ContactPersonDto : EntityDto<Guid>
    {
        public Guid StudentId { get; set; }

        public string Name { get; set; } = null!;

        public string? PhoneNumber { get; set; }

        public bool IsPrimary { get; set; }
    }

    public class ContactPersonWithNavigationPropertiesDto
    {
        public ContactPersonDto ContactPerson { get; set; } = null!;
    }
}
