/*
 * Looks up one identity user by id and returns it mapped to an IdentityUserDto. The repository and
 * the object mapper are the only collaborators, and nothing is cached or changed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using System.Linq.Expressions;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Identity;
using Volo.Abp.ObjectMapping;
using Zaltavan.EC.Shared;

using Volo.Abp;
using Volo.Abp.Domain.Entities;

using Zaltavan.EC.Subscriptions;

namespace Zaltavan.EC.Subscriptions
{
    [RemoteService(false)]
    public class AppUserAppService : ECAppService, IAppUserAppService
    {
        private readonly IRepository<IdentityUser, Guid> _appUserRepository;

        public AppUserAppService(IRepository<IdentityUser, Guid> appUserRepository)
        {
            _appUserRepository = appUserRepository;
        }

        public virtual async Task<IdentityUserDto> GetAsync(Guid id)
        {
            // Passing true asks for details (navigation collections) to be loaded; ABP's GetAsync
            // throws EntityNotFoundException when no user has this id, so callers never get a
            // null.
            var result = await _appUserRepository.GetAsync(id, true);

            return ObjectMapper.Map<IdentityUser, IdentityUserDto>(result);
        }


    }
}
