// Stand-in for ABP's settings (Volo.Abp.Settings, Volo.Abp.SettingManagement): values are read from the
// configuration section "Settings"; a missing value is null, or the default the caller passes.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string?> GetOrNullAsync(string name);
    }

    public class ConfigurationSettingProvider : ISettingProvider, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public ConfigurationSettingProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// This stub has only the configuration layer. No definition default, tenant value or user
        /// value is consulted, and an unknown name gives null instead of the exception ABP throws
        /// for an undefined setting.
        /// </summary>
        public Task<string?> GetOrNullAsync(string name) => Task.FromResult(_configuration[$"Settings:{name}"]);
    }

    public static class SettingProviderExtensions
    {
        public static async Task<T> GetAsync<T>(this ISettingProvider settingProvider, string name, T defaultValue = default!)
            where T : struct
        {
            var value = await settingProvider.GetOrNullAsync(name);
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, value)!;
        }

        public static async Task<bool> IsTrueAsync(this ISettingProvider settingProvider, string name)
        {
            return string.Equals(await settingProvider.GetOrNullAsync(name), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Volo.Abp.SettingManagement
{
    /// <summary>Injected by services that call none of its members.</summary>
    public interface ISettingManager { }

    public class SettingManager : ISettingManager, Volo.Abp.DependencyInjection.ITransientDependency { }
}
