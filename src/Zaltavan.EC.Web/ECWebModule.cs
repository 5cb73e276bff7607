/*
 * Sets up the web host at startup. It takes request localization from the configured default
 * language, adds routing, session, authentication and controller endpoints, then registers five
 * subscription background workers through the Quartz-backed worker module.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Threading;
using Zaltavan.EC.EntityFrameworkCore;
using Zaltavan.EC.Subscriptions.BackgroundWorkers;

namespace Zaltavan.EC.Web
{
    [DependsOn(
        typeof(ECApplicationModule),
        typeof(ECEntityFrameworkCoreModule),
        typeof(AbpAspNetCoreMvcModule),
        typeof(AbpBackgroundWorkersQuartzModule)
        )]
    public class ECWebModule : AbpModule
    {
        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            var app = context.GetApplicationBuilder();
            var configuration = context.ServiceProvider.GetRequiredService<IConfiguration>();
            // "culture;uiCulture", as the SMS senders read it; a single name stands for both.
            var defaultLanguage = (configuration[$"Settings:{LocalizationSettingNames.DefaultLanguage}"] ?? "en").Split(';');
            var defaultCulture = defaultLanguage[0];
            // E.g. "en;en-GB" gives culture en and UI culture en-GB, "fr" gives fr for both, and
            // no setting gives en.
            var defaultUICulture = defaultLanguage.Length > 1 ? defaultLanguage[1] : defaultCulture;

            // Only these two cultures are supported, so a request asking for any other one gets
            // the defaults.
            app.UseRequestLocalization(new RequestLocalizationOptions
            {
                DefaultRequestCulture = new RequestCulture(defaultCulture, defaultUICulture),
                SupportedCultures = new[] { new CultureInfo(defaultCulture) },
                SupportedUICultures = new[] { new CultureInfo(defaultUICulture) }
            });
            // Session and authentication sit between routing and endpoints, so controller actions
            // see the session and the signed-in user.
            app.UseRouting();
            app.UseSession();
            app.UseAuthentication();
            app.UseEndpoints(endpoints => endpoints.MapControllers());

            // Adding a worker is asynchronous but this hook is synchronous, so RunSync blocks
            // until all five are added.
            AsyncHelper.RunSync(async () =>
            {
                await context.AddBackgroundWorkerAsync<UserSubscriptionCheckWorker>();
                await context.AddBackgroundWorkerAsync<SubscriptionWillExpireCheckWorker>();
                await context.AddBackgroundWorkerAsync<SubscriptionPaymentTotalCheckWorker>();
                await context.AddBackgroundWorkerAsync<SubscriptionExpiredCheckWorker>();
                await context.AddBackgroundWorkerAsync<SubscriptionItemStatusUpdateWorker>();
            });
        }
    }
}
