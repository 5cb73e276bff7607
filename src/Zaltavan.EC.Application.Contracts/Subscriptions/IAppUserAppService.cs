/*
 * Exposes one read: the ABP identity user with the given id, returned as an IdentityUserDto.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Identity;

namespace Zaltavan.EC.Subscriptions
{
    public interface IAppUserAppService : IApplicationService
    {
        Task<IdentityUserDto> GetAsync(Guid id);
    }
}
