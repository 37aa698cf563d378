// Stand-in for the maker's shared framework: small extensions the proxy uses (invariant formatting, iteration,
// safe dispose and event raising, reader/writer lock sections, conversions, query strings, host name checks).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Web;
using Garvovex.Sense.IO;

namespace Garvovex.Sense.ExtendedFramework.Extensions
{
    public static class InvariantFormatExtensions
    {
        public static string AsInvariant(this IFormattable value) => value?.ToString(null, CultureInfo.InvariantCulture);

        public static string AsInvariant(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
    }

    public static class IterationExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }

        /// <summary>Sets the pair's key to its value (adding or replacing).</summary>
        public static void Put<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> pair) => dictionary[pair.Key] = pair.Value;
    }

    public static class SafeExtensions
    {
        /// <summary>Disposes unless null; an exception from Dispose is swallowed.</summary>
        public static void SafeDispose(this IDisposable disposable)
        {
            try { disposable?.Dispose(); }
            catch { /* disposing must not fail the caller */ }
        }

        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args) => handler?.Invoke(sender, args);

        public static void SafeInvoke(this EventHandler handler, object sender, EventArgs args) => handler?.Invoke(sender, args);

        public static T Read<T>(this ReaderWriterLockSlim rwLock, Func<T> read)
        {
            rwLock.EnterReadLock();
            try { return read(); }
            finally { rwLock.ExitReadLock(); }
        }

        public static void Write(this ReaderWriterLockSlim rwLock, Action write)
        {
            rwLock.EnterWriteLock();
            try { write(); }
            finally { rwLock.ExitWriteLock(); }
        }

        /// <summary>Converts to the type: enums from names or numbers, nullable types through their underlying type.</summary>
        public static object CastTo(this object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum) return value is string s ? Enum.Parse(target, s, true) : Enum.ToObject(target, value);
            var converter = TypeDescriptor.GetConverter(target);
            if (value is string text && converter.CanConvertFrom(typeof(string))) return converter.ConvertFromInvariantString(text);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public static class QueryStringExtensions
    {
        /// <summary>"?a=1&amp;b=2" with names and values URL-encoded; empty when there are none.</summary>
        public static string ToUrlEncodedQueryString(this NameValueCollection parameters)
        {
            var pairs = parameters.AllKeys.SelectMany(key => (parameters.GetValues(key) ?? new string[0])
                .Select(value => key == null ? HttpUtility.UrlEncode(value) : HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(value))).ToList();
            return pairs.Count == 0 ? string.Empty : "?" + string.Join("&", pairs);
        }

        /// <summary>With forceAdd an existing parameter of the name is replaced; without it an existing one is kept.</summary>
        public static UriBuilder AddQueryParameter(this UriBuilder builder, string name, string value, bool forceAdd)
        {
            var query = HttpUtility.ParseQueryString(builder.Query.TrimStart('?'));
            if (query[name] != null)
            {
                if (!forceAdd) return builder;
                query.Remove(name);
                builder.Query = query.ToUrlEncodedQueryString().TrimStart('?');
            }
            return builder.AddQueryParameter(name, value);
        }
    }
}

namespace Garvovex.Sense.ExtendedFramework.Reflection
{
    public static class ReflectionSupport
    {
        /// <summary>The name of the member the expression reads, e.g. () => x.Port gives "Port".</summary>
        public static string GetMemberName<T>(Expression<Func<T>> expression)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}

namespace Garvovex.Sense.IO
{
    public static class SystemFolderInformationExtensions
    {
        /// <summary>The proxy's folder under the program data folder (log configuration and the like).</summary>
        public static string GetProxyFolder(this ISystemFolderInformation folders) =>
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(folders.GetLogFolder().TrimEnd(System.IO.Path.DirectorySeparatorChar)) ?? folders.GetLogFolder(), "Proxy");
    }
}
