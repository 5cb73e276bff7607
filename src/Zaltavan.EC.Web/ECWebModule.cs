using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Zaltavan.EC.EntityFrameworkCore;

namespace Zaltavan.EC.Web
{
    [DependsOn(
        typeof(ECApplicationModule),
        typeof(ECEntityFrameworkCoreModule),
        typeof(AbpAspNetCoreMvcModule)
        )]
    public class ECWebModule : AbpModule
    {
        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            var app = context.GetApplicationBuilder();
            var configuration = context.ServiceProvider.GetRequiredService<IConfiguration>();
            var defaultCulture = configuration[$"Settings:{LocalizationSettingNames.DefaultLanguage}"] ?? "en";

            app.UseRequestLocalization(new RequestLocalizationOptions
            {
                DefaultRequestCulture = new RequestCulture(defaultCulture),
                SupportedCultures = new[] { new CultureInfo(defaultCulture) },
                SupportedUICultures = new[] { new CultureInfo(defaultCulture) }
            });
            app.UseRouting();
            app.UseSession();
            app.UseAuthentication();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
