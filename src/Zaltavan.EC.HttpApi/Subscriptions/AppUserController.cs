/*
 * Exposes one read endpoint, GET api/app/app-users/{id}, which forwards the route Guid to
 * IAppUserAppService and returns ABP's IdentityUserDto; no listing or editing is served here.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System;
using Volo.Abp.Application.Services;
using Volo.Abp.Identity;

namespace Zaltavan.EC.Subscriptions;

[Area("app")]
[Route("api/app/app-users")]
public class AppUserController : ControllerBase, IAppUserAppService
{
    protected IAppUserAppService _appUserAppService;

    public AppUserController(IAppUserAppService appUserAppService)
    {
        _appUserAppService = appUserAppService;
    }

    [HttpGet]
    [Route("{id}")]
    public virtual Task<IdentityUserDto> GetAsync(Guid id)
    {
        return _appUserAppService.GetAsync(id);
    }
}
