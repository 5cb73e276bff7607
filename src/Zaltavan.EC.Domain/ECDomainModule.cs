/*
 * Registers the EC domain module after ABP's DDD application module and makes ECResource the
 * default localization resource.
 */
using Volo.Abp.Application;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Zaltavan.EC.Localization;

namespace Zaltavan.EC
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class ECDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            Configure<AbpLocalizationOptions>(options =>
            {
                // Used wherever text is localized without naming a resource.
                options.DefaultResourceType = typeof(ECResource);
            });
        }
    }
}
