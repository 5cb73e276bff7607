// Stand-in for ABP's localization (Volo.Abp.Localization): resources are classes named by
// [LocalizationResourceName]; their texts are ABP-style JSON files ({"culture":"en","texts":{...}})
// embedded in the resource's assembly under Localization/<resource name>/. A missing key returns the key.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json.Linq;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Localization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizationResourceNameAttribute : Attribute
    {
        public string Name { get; }
        public LocalizationResourceNameAttribute(string name) { Name = name; }
    }

    public class AbpLocalizationOptions
    {
        public Type? DefaultResourceType { get; set; }
        public string DefaultCulture { get; set; } = "en";
    }

    public static class LocalizationSettingNames
    {
        public const string DefaultLanguage = "Abp.Localization.DefaultLanguage";
    }

    public static class CultureHelper
    {
        public static IDisposable Use(string culture, string? uiCulture = null)
        {
            var previous = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            CultureInfo.CurrentUICulture = new CultureInfo(uiCulture ?? culture);
            return new Restore(() =>
            {
                CultureInfo.CurrentCulture = previous.CurrentCulture;
                CultureInfo.CurrentUICulture = previous.CurrentUICulture;
            });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _action;
            public Restore(Action action) { _action = action; }
            public void Dispose() => _action();
        }
    }

    public interface IAbpStringLocalizerFactory
    {
        IStringLocalizer Create(Type resourceType);
    }

    public class JsonStringLocalizerFactory : IAbpStringLocalizerFactory, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Type, JsonStringLocalizer> _localizers = new();

        public IStringLocalizer Create(Type resourceType) => _localizers.GetOrAdd(resourceType, t => new JsonStringLocalizer(t));
    }

    public class JsonStringLocalizer : IStringLocalizer
    {
        private readonly Dictionary<string, Dictionary<string, string>> _cultures = new(StringComparer.OrdinalIgnoreCase);

        public JsonStringLocalizer(Type resourceType)
        {
            var name = resourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name ?? resourceType.Name;
            var assembly = resourceType.Assembly;
            foreach (var resource in assembly.GetManifestResourceNames()
                         .Where(n => n.Contains($".Localization.{name}.") && n.EndsWith(".json")))
            {
                using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
                var json = JObject.Parse(reader.ReadToEnd());
                var texts = json["texts"]?.ToObject<Dictionary<string, string>>() ?? new();
                _cultures[json["culture"]?.ToString() ?? "en"] = texts;
            }
        }

        public LocalizedString this[string name] => Find(name, Array.Empty<object>());

        public LocalizedString this[string name, params object[] arguments] => Find(name, arguments);

        /// <summary>
        /// includeParentCultures is ignored, and only the texts of the first culture found are
        /// returned, whereas ABP also adds the parent-culture and default-culture texts when it is
        /// true.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
            Texts().Select(t => new LocalizedString(t.Key, t.Value));

        private LocalizedString Find(string name, object[] arguments)
        {
            var found = Texts().TryGetValue(name, out var value);
            var text = value ?? name;
            if (arguments.Length > 0)
            {
                text = string.Format(text, arguments.Select(a => a is LocalizedString s ? s.Value : a).ToArray());
            }
            return new LocalizedString(name, text, !found);
        }

        private Dictionary<string, string> Texts()
        {
            var culture = CultureInfo.CurrentUICulture;
            while (!string.IsNullOrEmpty(culture.Name))
            {
                if (_cultures.TryGetValue(culture.Name, out var texts))
                {
                    return texts;
                }
                culture = culture.Parent;
            }
            // When no culture in the chain has texts, this falls back to a fixed "en" file, while
            // ABP falls back to the resource's own default culture.
            return _cultures.TryGetValue("en", out var english) ? english : new Dictionary<string, string>();
        }
    }

    public class AbpStringLocalizer<TResource> : IStringLocalizer<TResource>
    {
        private readonly IStringLocalizer _inner;

        public AbpStringLocalizer(IAbpStringLocalizerFactory factory)
        {
            _inner = factory.Create(typeof(TResource));
        }

        public LocalizedString this[string name] => _inner[name];
        public LocalizedString this[string name, params object[] arguments] => _inner[name, arguments];
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => _inner.GetAllStrings(includeParentCultures);
    }
}
