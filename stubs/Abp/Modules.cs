// Stand-ins for the ABP, ABP Commercial and EasyAbp modules this program depends on. AbpDddApplicationModule
// registers the core services of the stand-ins; the others are empty (their features are not rebuilt),
// except AbpIdentityApplicationModule, which adds the user mapping. Also one placeholder type in each EasyAbp
// namespace that the code imports without using a member of it.
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Volo.Abp.Authorization;
using Volo.Abp.AutoMapper;
using Volo.Abp.Caching;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Volo.Abp.Application
{
    /// <summary>
    /// In this stub the module registers logging, options, caching, localization and authorization
    /// services itself and depends on no other module, unlike ABP, where these services come from
    /// the modules that AbpDddApplicationModule depends on.
    /// </summary>
    public class AbpDddApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddLogging();
            services.AddOptions();
            services.AddHttpContextAccessor();
            services.AddDistributedMemoryCache();
            services.AddTransient(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
            services.AddTransient(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            services.AddTransient(typeof(IStringLocalizer<>), typeof(AbpStringLocalizer<>));
            services.AddAuthorizationCore();
            services.Replace(ServiceDescriptor.Singleton<IAuthorizationPolicyProvider, AbpAuthorizationPolicyProvider>());
            services.AddTransient<IAuthorizationHandler, PermissionRequirementHandler>();
        }
    }
}

namespace Volo.Abp.Identity
{
    /// <summary>
    /// This stub depends only on the DDD application module, unlike ABP's identity application
    /// module, which also depends on the identity domain, identity contracts, AutoMapper and
    /// permission management modules.
    /// </summary>
    [DependsOn(typeof(Volo.Abp.Application.AbpDddApplicationModule))]
    public class AbpIdentityApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            Configure<AbpAutoMapperOptions>(options => options.AddMaps<AbpIdentityApplicationModule>());
        }
    }
}

namespace Volo.Abp.PermissionManagement { [DependsOn(typeof(Volo.Abp.Application.AbpDddApplicationModule))] public class AbpPermissionManagementApplicationModule : AbpModule { } }
namespace Volo.Abp.FeatureManagement { public class AbpFeatureManagementApplicationModule : AbpModule { } }
namespace Volo.Abp.SettingManagement { public class AbpSettingManagementApplicationModule : AbpModule { } }
namespace Volo.Abp.Account
{
    public class AbpAccountPublicApplicationModule : AbpModule { }
    public class AbpAccountAdminApplicationModule : AbpModule { }
}
namespace Volo.Saas.Host { public class SaasHostApplicationModule : Volo.Abp.Modularity.AbpModule { } }
namespace Volo.Abp.AuditLogging { public class AbpAuditLoggingApplicationModule : AbpModule { } }
namespace Volo.Abp.TextTemplateManagement { public class TextTemplateManagementApplicationModule : AbpModule { } }
namespace Volo.Abp.OpenIddict { public class AbpOpenIddictProApplicationModule : AbpModule { } }
namespace Volo.Abp.LanguageManagement { public class LanguageManagementApplicationModule : AbpModule { } }
namespace Volo.Abp.Gdpr { public class AbpGdprApplicationModule : AbpModule { } }
namespace Volo.CmsKit { public class CmsKitProApplicationModule : Volo.Abp.Modularity.AbpModule { } }
namespace EasyAbp.PaymentService { public class PaymentServiceApplicationModule : Volo.Abp.Modularity.AbpModule { } }
namespace EasyAbp.PaymentService.Prepayment { public class PaymentServicePrepaymentApplicationModule : Volo.Abp.Modularity.AbpModule { } }
namespace EasyAbp.PaymentService.WeChatPay { public class PaymentServiceWeChatPayApplicationModule : Volo.Abp.Modularity.AbpModule { } }
namespace EasyAbp.FileManagement { public class FileManagementApplicationModule : Volo.Abp.Modularity.AbpModule { } }
namespace EasyAbp.FileManagement.Files { public interface IFileAppService { } }
namespace EasyAbp.FileManagement.Options { public class FileManagementOptions { } }
namespace EasyAbp.Abp.SettingUi { public class AbpSettingUiApplicationModule : Volo.Abp.Modularity.AbpModule { } }
namespace EasyAbp.Abp.SettingUi.SettingValues { public interface ISettingValueAppService { } }
namespace EasyAbp.Abp.SettingUi.Options
{
    public class AbpSettingUiOptions
    {
        public bool DisableDefaultGroup { get; set; }
    }
}
