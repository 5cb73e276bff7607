/*
 * Answers contact-person list queries straight from the repository for in-process callers, since
 * the remote endpoint is disabled. The filters narrow a single query, and that query gives both
 * the sorted page and the total count.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zaltavan.School.Contacts
{
    /// <summary>
    /// Reads contact persons for the EC services (the School module's own service is not rebuilt).
    /// </summary>
    [RemoteService(IsEnabled = false)]
    public class ContactPersonAppService : ApplicationService, IContactPersonAppService
    {
        protected IRepository<ContactPerson, Guid> _contactPersonRepository;

        public ContactPersonAppService(IRepository<ContactPerson, Guid> contactPersonRepository)
        {
            _contactPersonRepository = contactPersonRepository;
        }

        /// <summary>A student's contacts (primary first, then by name), filtered by student and primary flag.</summary>
        public virtual async Task<PagedResultDto<ContactPersonWithNavigationPropertiesDto>> GetListAsync(GetContactPersonsInput input)
        {
            // WhereIf adds a condition only when its input has a value, so an input with no
            // filters queries every contact.
            var query = (await _contactPersonRepository.GetQueryableAsync())
                .WhereIf(input.StudentId.HasValue, x => x.StudentId == input.StudentId)
                .WhereIf(input.IsPrimary.HasValue, x => x.IsPrimary == input.IsPrimary);
            // Sorting descending on the flag puts true before false. The page is cut after
            // ordering, so SkipCount 10 with MaxResultCount 10 gives rows 11 to 20 of the sorted
            // list.
            var items = await query.OrderByDescending(x => x.IsPrimary).ThenBy(x => x.Name)
                .PageBy(input.SkipCount, input.MaxResultCount).ToListAsync();
            // The count runs on the unpaged, filtered query, so TotalCount covers every match and
            // not just this page.
            return new PagedResultDto<ContactPersonWithNavigationPropertiesDto>
            {
                TotalCount = await query.LongCountAsync(),
                Items = items.Select(x => new ContactPersonWithNavigationPropertiesDto
                {
                    ContactPerson = new ContactPersonDto { Id = x.Id, StudentId = x.StudentId, Name = x.Name, PhoneNumber = x.PhoneNumber, IsPrimary = x.IsPrimary }
                }).ToList()
            };
        }
    }
}
