// Stand-in for the repository service's connector SDK: one configurable setting of a connector.
using System;
using System.Globalization;

namespace Garvovex.Sense.UserDirectoryConnector
{
    public class UdcSetting
    {
        private readonly Func<CultureInfo, string> _category;
        private readonly Func<CultureInfo, string> _description;

        public UdcSetting(string name, Func<CultureInfo, string> category, Func<CultureInfo, string> description,
            bool secret, SettingType type, string defaultValue, bool optional)
        {
            Name = name;
            _category = category;
            _description = description;
            Secret = secret;
            Type = type;
            DefaultValue = defaultValue;
            Optional = optional;
            Value = defaultValue;
        }

        /// <summary>The name the repository stores the value under.</summary>
        public string Name { get; }
        public bool Secret { get; }
        public SettingType Type { get; }
        public string DefaultValue { get; }
        public bool Optional { get; }

        /// <summary>The current value; starts as the default.</summary>
        public string Value { get; set; }

        public string Category(CultureInfo cultureInfo) => _category?.Invoke(cultureInfo);
        public string Description(CultureInfo cultureInfo) => _description?.Invoke(cultureInfo);

        public static implicit operator string(UdcSetting setting) => setting?.Value;

        public override string ToString() => Value;
    }
}
