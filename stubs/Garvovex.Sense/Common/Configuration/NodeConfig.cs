// Stand-in for the maker's shared framework: node configuration values (set from the command line or read
// from the program's app settings) and the app settings reader.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Garvovex.Sense.Logging;

namespace Garvovex.Sense.Common.Configuration
{
    /// <summary>Marks a group of node configuration values; Log writes them all.</summary>
    public interface INodeConfigBase
    {
    }

    public interface INodeConfigValue
    {
        object Current { get; }
    }

    public static class NodeConfigBaseExtensions
    {
        /// <summary>Writes every value of the group and of its nested groups, one line each: Name = value.</summary>
        public static void Log(this INodeConfigBase config, IQSLog log, string prefix = null)
        {
            foreach (var property in config.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(config);
                var name = prefix == null ? property.Name : prefix + "." + property.Name;
                if (value is INodeConfigBase group) group.Log(log, name);
                else if (value is INodeConfigValue configValue) log.Info((object)string.Format(CultureInfo.InvariantCulture, "{0} = {1}", name, Show(configValue.Current)));
            }
        }

        private static string Show(object value) =>
            value is System.Collections.IEnumerable items && !(value is string)
                ? "[" + string.Join(", ", items.Cast<object>()) + "]"
                : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class NodeConfigValue<T> : INodeConfigValue
    {
        public NodeConfigValue(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }

        public object Current => Value;

        public void Set(T value)
        {
            Value = value;
        }

        /// <summary>Takes the app setting of that name when present; a value that does not convert to T throws.</summary>
        public void ReadFromAppSettings(IAppSettingsUtil appSettings, string key)
        {
            var text = appSettings.Get(key);
            if (string.IsNullOrWhiteSpace(text)) return;
            var type = typeof(T);
            Value = type.IsEnum
                ? (T)Enum.Parse(type, text, true)
                : (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text.Trim());
        }

        public static implicit operator NodeConfigValue<T>(T value) => new NodeConfigValue<T>(value);

        public static implicit operator T(NodeConfigValue<T> value) => value.Value;

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>A value computed on each read.</summary>
    public class NodeConfigCalculatedValue<T> : INodeConfigValue
    {
        private readonly Func<T> _calculate;

        public NodeConfigCalculatedValue(Func<T> calculate)
        {
            _calculate = calculate;
        }

        public T Value => _calculate();

        public object Current => Value;

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class NodeConfigList<T> : List<T>
    {
        public NodeConfigList()
        {
        }

        public NodeConfigList(IEnumerable<T> items) : base(items)
        {
        }

        public static implicit operator NodeConfigList<T>(T[] items) => new NodeConfigList<T>(items);
    }

    public static class NodeConfigValueUtil
    {
        /// <summary>The comma-separated names after '=' (e.g. from "trace=Tasks,Executions"), each parsed ignoring
        /// case; names that are no member of T are skipped.</summary>
        public static IEnumerable<T> ParseMultipleArgsToEnum<T>(string[] argPair) where T : struct
        {
            if (argPair.Length < 2 || string.IsNullOrEmpty(argPair[1])) yield break;
            foreach (var name in argPair[1].Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse(name.Trim(), true, out T value) && Enum.IsDefined(typeof(T), value)) yield return value;
            }
        }
    }

    public interface IAppSettingsUtil
    {
        string Get(string key);
    }

    /// <summary>Reads the appSettings of the program's .config file.</summary>
    public class AppSettingsUtil : IAppSettingsUtil
    {
        public string Get(string key) => ConfigurationManager.AppSettings[key];
    }
}
