/*
 * Declares the ABP module for the application layer. Its DependsOn attributes make ABP load the
 * domain, contracts, identity, account, SaaS, payment, file management and other listed modules
 * before this one. ABP merges dependencies declared across several DependsOn attributes, so
 * splitting them changes nothing. During service configuration the module registers this
 * assembly's AutoMapper profiles, adds ASP.NET Core session services with hardened cookie flags,
 * and sets one Setting UI option.
 */
using EasyAbp.FileManagement;
using EasyAbp.PaymentService;
using EasyAbp.PaymentService.Prepayment;
using EasyAbp.PaymentService.WeChatPay;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Zaltavan.EC.Localization;
using Zaltavan.EC.Permissions;
using Zaltavan.FM;
using Volo.Abp.Account;
using Volo.Abp.AuditLogging;
using Volo.Abp.AutoMapper;
using Volo.Abp.Authorization;
using Volo.Abp.FeatureManagement;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.PermissionManagement;
using Microsoft.Extensions.Localization;
using Volo.Saas.Host;
using Volo.Abp.SettingManagement;
using Volo.Abp.TextTemplateManagement;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using EasyAbp.Abp.SettingUi;
using Volo.Abp.Gdpr;
using Volo.Abp.OpenIddict;
using Volo.Abp.LanguageManagement;
using Volo.CmsKit;

namespace Zaltavan.EC
{
    [DependsOn(
        typeof(ECDomainModule),
        typeof(ECApplicationContractsModule),
        typeof(AbpPermissionManagementApplicationModule),
        typeof(AbpFeatureManagementApplicationModule),
        typeof(AbpIdentityApplicationModule),
        typeof(AbpAccountPublicApplicationModule),
        typeof(AbpAccountAdminApplicationModule),
        typeof(SaasHostApplicationModule),
        typeof(AbpAuditLoggingApplicationModule),
        typeof(TextTemplateManagementApplicationModule),
        typeof(AbpOpenIddictProApplicationModule),
        typeof(LanguageManagementApplicationModule),
        typeof(AbpGdprApplicationModule),
        typeof(AbpSettingManagementApplicationModule),
        typeof(CmsKitProApplicationModule),
        typeof(FMApplicationModule)
        )]
    [DependsOn(typeof(PaymentServiceApplicationModule))]
    [DependsOn(typeof(PaymentServicePrepaymentApplicationModule))]
    [DependsOn(typeof(PaymentServiceWeChatPayApplicationModule))]
    [DependsOn(typeof(FileManagementApplicationModule))]
    [DependsOn(typeof(AbpSettingUiApplicationModule))]
    public class ECApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            Configure<AbpAutoMapperOptions>(options =>
            {
                // Scans this module's assembly for AutoMapper profiles; with validate set to
                // false, mapping errors such as unmapped destination members are not checked at
                // startup.
                options.AddMaps<ECApplicationModule>(validate: false);
            });
            ConfigureSessions(context);


            Configure<EasyAbp.Abp.SettingUi.Options.AbpSettingUiOptions>(options =>
            {
                options.DisableDefaultGroup = true;
            });
        }

        /// <summary>
        /// Registers session services; idle timeout and storage keep their defaults, and only the
        /// cookie flags are changed.
        /// </summary>
        private void ConfigureSessions(ServiceConfigurationContext context)
        {
            context.Services.AddSession(options =>
            {
                // Stops browser scripts from reading the session cookie.
                options.Cookie.HttpOnly = true;
                // Lets the cookie be written even without the user's consent under the cookie
                // policy, so sessions still work before consent is given.
                options.Cookie.IsEssential = true;
            });
        }
    }
}
