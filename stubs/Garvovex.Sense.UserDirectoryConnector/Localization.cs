// Stand-in for the repository service's connector SDK: localization of the connectors' messages.
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading;

namespace Garvovex.Sense.UserDirectoryConnector
{
    public static class CultureInfoExtensions
    {
        /// <summary>
        /// Reads the message the expression names (e.g. <c>() =&gt; Strings.Key</c>) in the given culture:
        /// the expression is evaluated with that culture as the thread's UI culture, which is what
        /// culture-aware resource classes read.
        /// </summary>
        public static string Localize(this CultureInfo cultureInfo, Expression<Func<string>> resource)
        {
            Func<string> read = resource.Compile();
            if (cultureInfo == null) return read();
            CultureInfo previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            try
            {
                return read();
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }
    }

    /// <summary>A message with its format arguments, localized when it is shown.</summary>
    public class UdcLocalizedResource
    {
        private readonly Expression<Func<string>> _resource;
        private readonly object[] _args;

        public UdcLocalizedResource(Expression<Func<string>> resource, params object[] args)
        {
            _resource = resource;
            _args = args ?? new object[0];
        }

        public string Localize(CultureInfo cultureInfo)
        {
            string template = cultureInfo.Localize(_resource);
            return _args.Length == 0 ? template : string.Format(cultureInfo, template, _args);
        }
    }
}
