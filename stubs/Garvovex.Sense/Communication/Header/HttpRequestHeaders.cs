// Stand-in for the maker's shared framework: the head of an HTTP request.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Garvovex.Sense.Communication.Communication.Header
{
    public interface IHttpRequestHeaders : IHttpHeaders
    {
        string Verb { get; set; }

        /// <summary>The request target as sent: path and query, e.g. "/hub/?garvovexTicket=x".</summary>
        string Path { get; set; }

        RequestCookies Cookies { get; }

        /// <summary>The first element of a Forwarded field (RFC 7239), or null when there is none.</summary>
        ForwardedHeader Forwarded { get; set; }

        CacheControlHeader CacheControl { get; }

        /// <summary>Sets the current thread's UI culture to the first usable language of Accept-Language.</summary>
        void SetUICultureInfoOnThread();
    }

    public class HttpRequestHeaders : HttpHeaders, IHttpRequestHeaders
    {
        private ForwardedHeader _forwarded;
        private bool _forwardedSet;

        public string Verb { get; set; }

        public string Path { get; set; }

        public override string FirstLine => Verb + " " + Path + " " + Version;

        public RequestCookies Cookies => new RequestCookies(this["Cookie"]);

        public ForwardedHeader Forwarded
        {
            get => _forwardedSet ? _forwarded : ForwardedHeader.Parse(this["Forwarded"]);
            set
            {
                _forwarded = value;
                _forwardedSet = true;
            }
        }

        public CacheControlHeader CacheControl => CacheControlHeader.Parse(this["Cache-Control"]);

        public void SetUICultureInfoOnThread()
        {
            var languages = this["Accept-Language"];
            if (string.IsNullOrWhiteSpace(languages))
            {
                return;
            }
            // Entries come by preference weight ("sv-SE,sv;q=0.9,en;q=0.5"); an entry without q counts as 1.
            var ordered = languages.Split(',')
                .Select((entry, index) =>
                {
                    var parts = entry.Split(';');
                    var weight = 1.0;
                    foreach (var p in parts.Skip(1).Select(p => p.Trim()))
                    {
                        if (p.StartsWith("q=", StringComparison.OrdinalIgnoreCase))
                        {
                            double.TryParse(p.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out weight);
                        }
                    }
                    return new { Name = parts[0].Trim(), Weight = weight, Index = index };
                })
                .OrderByDescending(e => e.Weight).ThenBy(e => e.Index);
            foreach (var entry in ordered)
            {
                if (entry.Name.Length == 0 || entry.Name == "*")
                {
                    continue;
                }
                try
                {
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(entry.Name);
                    return;
                }
                catch (CultureNotFoundException)
                {
                }
            }
        }
    }
}
