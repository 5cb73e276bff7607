/*
 * Lookup paging input with a text filter; the constructor sets MaxResultCount to the 1000 cap, so
 * a default request asks for 1000 entries.
 */
using Volo.Abp.Application.Dtos;

namespace Zaltavan.EC.Shared
{
    public class LookupRequestDto : PagedResultRequestDto
    {
        public string? Filter { get; set; }

        public LookupRequestDto()
        {
            MaxResultCount = MaxMaxResultCount;
        }

        public const int MaxMaxResultCount = 1000;
    }
}
