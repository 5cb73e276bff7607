// Stand-in for ABP's security, multi-tenancy and authorization (Volo.Abp.Security, Volo.Abp.MultiTenancy,
// Volo.Abp.Authorization) and for sign-in, which is not rebuilt: the request names its user in the
// X-User header, the user is looked up in the program's database, and the claims carry its id, name and
// tenant. Permission grants come from configuration: PermissionGrants:<user name> = [permission names].
using System;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Users;

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public const string UserId = ClaimTypes.NameIdentifier;
        public const string UserName = ClaimTypes.Name;
        public const string Name = ClaimTypes.GivenName;
        public const string SurName = ClaimTypes.Surname;
        public const string Email = ClaimTypes.Email;
        public const string PhoneNumber = "phone_number";
        public const string TenantId = "tenantid";
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal? Principal { get; }
        IDisposable Change(ClaimsPrincipal principal);
    }

    public class CurrentPrincipalAccessor : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private readonly AsyncLocal<ClaimsPrincipal?> _current = new();
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentPrincipalAccessor(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public ClaimsPrincipal? Principal => _current.Value ?? _httpContextAccessor.HttpContext?.User;

        public IDisposable Change(ClaimsPrincipal principal)
        {
            var parent = _current.Value;
            _current.Value = principal;
            return new DisposeAction(() => _current.Value = parent);
        }
    }

    public class DisposeAction : IDisposable
    {
        private readonly Action _action;
        public DisposeAction(Action action) { _action = action; }
        public void Dispose() => _action();
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string? UserName { get; }
        string? Name { get; }
        string? SurName { get; }
        string? Email { get; }
        string? PhoneNumber { get; }
        Guid? TenantId { get; }
    }

    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly ICurrentPrincipalAccessor _principalAccessor;

        public CurrentUser(ICurrentPrincipalAccessor principalAccessor)
        {
            _principalAccessor = principalAccessor;
        }

        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => ParseGuid(Find(AbpClaimTypes.UserId));
        public string? UserName => Find(AbpClaimTypes.UserName);
        public string? Name => Find(AbpClaimTypes.Name);
        public string? SurName => Find(AbpClaimTypes.SurName);
        public string? Email => Find(AbpClaimTypes.Email);
        public string? PhoneNumber => Find(AbpClaimTypes.PhoneNumber);
        public Guid? TenantId => ParseGuid(Find(AbpClaimTypes.TenantId));

        private string? Find(string claimType) => _principalAccessor.Principal?.FindFirst(claimType)?.Value;

        internal static Guid? ParseGuid(string? value) => Guid.TryParse(value, out var id) ? id : null;
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        bool IsAvailable { get; }
        Guid? Id { get; }
        string? Name { get; }
        IDisposable Change(Guid? id, string? name = null);
    }

    /// <summary>The tenant of the signed-in user, unless a caller changed it for a block of code.</summary>
    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private sealed record TenantScope(Guid? Id, string? Name);

        private readonly AsyncLocal<TenantScope?> _scope = new();
        private readonly ICurrentPrincipalAccessor _principalAccessor;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentTenant(ICurrentPrincipalAccessor principalAccessor, IHttpContextAccessor httpContextAccessor)
        {
            _principalAccessor = principalAccessor;
            _httpContextAccessor = httpContextAccessor;
        }

        public bool IsAvailable => Id.HasValue;

        /// <summary>
        /// The __tenant header or query value counts here only when it parses as a Guid. ABP also
        /// accepts a tenant name there, looks it up in its tenant store, and can resolve the tenant
        /// from cookies, route values and domains.
        /// </summary>
        public Guid? Id => _scope.Value != null
            ? _scope.Value.Id
            : CurrentUser.ParseGuid(_principalAccessor.Principal?.FindFirst(AbpClaimTypes.TenantId)?.Value ?? RequestedTenant());

        /// <summary>
        /// Outside a Change block the name is always null in this stub. ABP's multi-tenancy
        /// middleware sets the name of the resolved tenant along with its id.
        /// </summary>
        public string? Name => _scope.Value?.Name;

        /// <summary>An anonymous request names its tenant as ABP's clients do: the __tenant header or query value.</summary>
        private string? RequestedTenant()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request == null ? null : request.Headers[TenantKey].FirstOrDefault() ?? request.Query[TenantKey].FirstOrDefault();
        }

        public const string TenantKey = "__tenant";

        public IDisposable Change(Guid? id, string? name = null)
        {
            var parent = _scope.Value;
            _scope.Value = new TenantScope(id, name);
            return new DisposeAction(() => _scope.Value = parent);
        }
    }
}

namespace Volo.Abp.Authorization
{
    public interface IAbpAuthorizationService : IAuthorizationService
    {
        ClaimsPrincipal CurrentPrincipal { get; }
    }

    public class AbpAuthorizationService : DefaultAuthorizationService, IAbpAuthorizationService, ITransientDependency
    {
        private readonly ICurrentPrincipalAccessor _principalAccessor;

        public AbpAuthorizationService(IAuthorizationPolicyProvider policyProvider, IAuthorizationHandlerProvider handlers,
            ILogger<DefaultAuthorizationService> logger, IAuthorizationHandlerContextFactory contextFactory,
            IAuthorizationEvaluator evaluator, IOptions<AuthorizationOptions> options, ICurrentPrincipalAccessor principalAccessor)
            : base(policyProvider, handlers, logger, contextFactory, evaluator, options)
        {
            _principalAccessor = principalAccessor;
        }

        public ClaimsPrincipal CurrentPrincipal => _principalAccessor.Principal ?? new ClaimsPrincipal(new ClaimsIdentity());
    }

    /// <summary>Every policy name that is not a registered policy is a permission name.</summary>
    public class AbpAuthorizationPolicyProvider : DefaultAuthorizationPolicyProvider
    {
        public AbpAuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : base(options) { }

        /// <summary>
        /// Any unknown policy name becomes a permission requirement in this stub, even a name that
        /// no permission definition declares. ABP's provider builds a permission policy only for
        /// defined permissions and otherwise returns null.
        /// </summary>
        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            return await base.GetPolicyAsync(policyName) ??
                   new AuthorizationPolicyBuilder().AddRequirements(new PermissionRequirement(policyName)).Build();
        }
    }

    public class PermissionRequirement : IAuthorizationRequirement
    {
        public string PermissionName { get; }
        public PermissionRequirement(string permissionName) { PermissionName = permissionName; }
    }

    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(ClaimsPrincipal? principal, string name);
    }

    public class ConfigurationPermissionChecker : IPermissionChecker, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public ConfigurationPermissionChecker(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// In this stub, grants come only from the user's list in configuration, and a principal
        /// without both the user-name and user-id claims is always denied. ABP's checker also
        /// consults role and client grant providers.
        /// </summary>
        public Task<bool> IsGrantedAsync(ClaimsPrincipal? principal, string name)
        {
            var userName = principal?.FindFirst(AbpClaimTypes.UserName)?.Value;
            if (userName == null || principal?.FindFirst(AbpClaimTypes.UserId) == null)
            {
                return Task.FromResult(false);
            }
            var grants = _configuration.GetSection($"PermissionGrants:{userName}").Get<string[]>() ?? Array.Empty<string>();
            return Task.FromResult(grants.Contains(name));
        }
    }

    public class PermissionRequirementHandler : AuthorizationHandler<PermissionRequirement>
    {
        private readonly IPermissionChecker _permissionChecker;

        public PermissionRequirementHandler(IPermissionChecker permissionChecker)
        {
            _permissionChecker = permissionChecker;
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            if (await _permissionChecker.IsGrantedAsync(context.User, requirement.PermissionName))
            {
                context.Succeed(requirement);
            }
        }
    }

    /// <summary>Signs the request in as the user that its X-User header names.</summary>
    public class HeaderUserAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "X-User";

        private readonly IRepository<IdentityUser, Guid> _userRepository;

        public HeaderUserAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
            UrlEncoder encoder, IRepository<IdentityUser, Guid> userRepository)
            : base(options, logger, encoder)
        {
            _userRepository = userRepository;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var userName = Request.Headers[SchemeName].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(userName))
            {
                return AuthenticateResult.NoResult();
            }

            var user = await (await _userRepository.GetQueryableAsync()).IgnoreQueryFilters()
                .FirstOrDefaultAsync(u => u.UserName == userName && !u.IsDeleted && u.IsActive);
            if (user == null)
            {
                return AuthenticateResult.Fail($"There is no active user named {userName}.");
            }

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(AbpClaimTypes.UserId, user.Id.ToString()),
                new Claim(AbpClaimTypes.UserName, user.UserName),
                new Claim(AbpClaimTypes.Name, user.Name ?? string.Empty),
                new Claim(AbpClaimTypes.SurName, user.Surname ?? string.Empty),
                new Claim(AbpClaimTypes.Email, user.Email ?? string.Empty),
                new Claim(AbpClaimTypes.PhoneNumber, user.PhoneNumber ?? string.Empty),
            }.Concat(user.TenantId.HasValue ? new[] { new Claim(AbpClaimTypes.TenantId, user.TenantId.Value.ToString()) } : Array.Empty<Claim>()), SchemeName);
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
        }
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    using Volo.Abp.Authorization;

    public static class AbpAuthorizationServiceExtensions
    {
        public static async Task<bool> IsGrantedAsync(this IAuthorizationService authorizationService, string? policyName)
        {
            var principal = ((IAbpAuthorizationService)authorizationService).CurrentPrincipal;
            if (policyName == null)
            {
                return principal.FindFirst(AbpClaimTypes.UserId) != null;
            }
            return (await authorizationService.AuthorizeAsync(principal, policyName)).Succeeded;
        }
    }
}
