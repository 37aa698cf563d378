// Stand-in for the maker's shared framework: string, URI, task and formatting extensions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.Sense.ExtendedFramework.Extensions
{
    public static class Format
    {
        /// <summary>Formats an interpolated string with the invariant culture.</summary>
        public static string AsInvariant(this FormattableString formattable) => formattable.ToString(CultureInfo.InvariantCulture);

        /// <summary>An already formatted text, as it is.</summary>
        public static string AsInvariant(this string text) => text;
    }

    public static class UriBuilderExtensions
    {
        /// <summary>Adds name=value (both escaped) to the builder's query.</summary>
        public static UriBuilder AddQueryParameter(this UriBuilder builder, string name, string value)
        {
            var pair = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? string.Empty);
            var query = builder.Query.TrimStart('?');
            builder.Query = string.IsNullOrEmpty(query) ? pair : query + "&" + pair;
            return builder;
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>The single flags set in a flags value, e.g. Stop | Start gives Stop, Start.</summary>
        public static IEnumerable<T> AsList<T>(this T flags) where T : struct, Enum
        {
            var value = Convert.ToInt64(flags, CultureInfo.InvariantCulture);
            return Enum.GetValues(typeof(T)).Cast<T>().Where(f =>
            {
                var bit = Convert.ToInt64(f, CultureInfo.InvariantCulture);
                return bit != 0 && (value & bit) == bit;
            }).ToList();
        }

        public static string AsCommaSeparatedString(this IEnumerable items) =>
            items == null ? string.Empty : string.Join(", ", items.Cast<object>().Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)));
    }

    public static class TaskExtensions
    {
        /// <summary>A task that ends as the given one, except that a failure with a TException is handed to the
        /// handler and counts as success.</summary>
        public static async Task Catch<TException>(this Task task, Action<TException> handler) where TException : Exception
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (TException e)
            {
                handler(e);
            }
        }

        /// <summary>A cancelled task is handed to the handler and counts as success; other outcomes pass on.</summary>
        public static async Task HandleCanceled(this Task task, Action handler)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (task.IsCanceled)
            {
                handler();
            }
        }

        /// <summary>Runs the action when the task has ended in any way; the task's outcome passes on.</summary>
        public static async Task Finally(this Task task, Action action)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            finally
            {
                action();
            }
        }

        /// <summary>A task that completes when the given one ends, whether or not it failed.</summary>
        public static async Task IgnoreException(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // the outcome is of no interest to the caller
            }
        }

        /// <summary>Runs the next step after the task succeeded; a failure or cancellation is passed on.</summary>
        public static async Task Then(this Task task, Action next)
        {
            await task.ConfigureAwait(false);
            next();
        }

        public static async Task Then<T>(this Task<T> task, Action<T> next) => next(await task.ConfigureAwait(false));

        public static async Task Then<T>(this Task<T> task, Func<T, Task> next) => await next(await task.ConfigureAwait(false)).ConfigureAwait(false);

        /// <summary>Starts the next step after the task succeeded, unless the token was cancelled by then.</summary>
        public static async Task Then(this Task task, Func<Task> next, CancellationToken cancellation)
        {
            await task.ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            await next().ConfigureAwait(false);
        }

        public static async Task<T> Then<T>(this Task task, Func<Task<T>> next, CancellationToken cancellation)
        {
            await task.ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            return await next().ConfigureAwait(false);
        }

        /// <summary>Lets the task run on; when it faults, the exception is thrown again on the thread pool, ending the process.</summary>
        public static Task FailOnFaulted(this Task task)
        {
            return task.ContinueWith(t =>
            {
                var exception = t.Exception?.GetBaseException();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => throw new AggregateException("Unobserved failure of a background task", exception));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

namespace Garvovex.Sense.Common
{
    /// <summary>The clock of the service; Init(true) makes it follow the machine's UTC clock.</summary>
    public static class SystemTime
    {
        private static Func<DateTime> _now = () => DateTime.UtcNow;

        public static DateTime Now => _now();

        public static void Init(bool utc)
        {
            _now = utc ? (Func<DateTime>)(() => DateTime.UtcNow) : () => DateTime.Now;
        }
    }
}

namespace Garvovex.Sense.Common.Communication
{
    public enum ServiceType
    {
        RepositoryService,
        ProxyService,
        SchedulerService,
        QES
    }

    /// <summary>The addresses the services of a site answer on.</summary>
    public static class URLGenerator
    {
        public static Uri GetDefaultServiceURL(ServiceType serviceType, string hostName)
        {
            switch (serviceType)
            {
                case ServiceType.RepositoryService: return GetServiceURL(serviceType, hostName, 4242);
                case ServiceType.ProxyService: return GetServiceURL(serviceType, hostName, 4243);
                case ServiceType.SchedulerService: return GetServiceURL(serviceType, hostName, 5050);
                default: return GetServiceURL(serviceType, hostName, 4747);
            }
        }

        /// <summary>For example https://host:5050/qss/ or, for the engine's WebSocket endpoint, ws://host:4747/app/.</summary>
        public static Uri GetServiceURL(ServiceType serviceType, string hostName, int port)
        {
            switch (serviceType)
            {
                case ServiceType.RepositoryService: return new Uri(string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/qrs/", hostName, port));
                case ServiceType.ProxyService: return new Uri(string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/qps/", hostName, port));
                case ServiceType.SchedulerService: return new Uri(string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/qss/", hostName, port));
                default: return new Uri(string.Format(CultureInfo.InvariantCulture, "ws://{0}:{1}/app/", hostName, port));
            }
        }
    }
}
