/*
 * Binds configuration sections onto objects. Create always returns a new T, and keys missing from
 * the section keep T's own defaults. CreateOrDefault uses Get, which yields null when the section
 * has no values, and then falls back to defaultValue. The IConfiguration overload first looks the
 * section up by name.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Helper class to work with configuration files/options
    /// </summary>
    public static class ConfigurationSectionExtensions
    {
        public static T Create<T>(this IConfigurationSection section) where T : class, new()
        {
            var instance = new T();
            section.Bind(instance);
            return instance;
        }

        public static T CreateOrDefault<T>(this IConfigurationSection section, T defaultValue = null) where T : class, new()
        {
            var instance = section.Get<T>();
            return instance ?? defaultValue;
        }

        public static T CreateOrDefault<T>(this IConfiguration config, string section, T defaultValue = null) where T : class, new()
        {
            return config.GetSection(section).CreateOrDefault(defaultValue);
        }
    }
}
