// Stand-in for the maker's shared framework: parsed views of the Cookie, Forwarded and
// Cache-Control fields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garvovex.Sense.Communication.Communication.Header
{
    /// <summary>The cookies of a request's Cookie field, in order; a name may occur more than once.</summary>
    public class RequestCookies
    {
        private readonly List<KeyValuePair<string, string>> _cookies = new List<KeyValuePair<string, string>>();

        public RequestCookies(string cookieHeader)
        {
            if (string.IsNullOrEmpty(cookieHeader))
            {
                return;
            }
            // Several Cookie fields are joined by ", "; both separators are taken.
            foreach (var part in cookieHeader.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Trim();
                var eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                _cookies.Add(new KeyValuePair<string, string>(pair.Substring(0, eq).Trim(), pair.Substring(eq + 1).Trim()));
            }
        }

        /// <summary>The value of the first cookie with that name, or null.</summary>
        public string this[string name] => _cookies.Where(c => c.Key == name).Select(c => c.Value).FirstOrDefault();

        public int CountNumberOfCookies(string name) => _cookies.Count(c => c.Key == name);
    }

    /// <summary>The host and proto parameters of a Forwarded field (RFC 7239).</summary>
    public class ForwardedHeader
    {
        public string Host { get; set; }

        public string Proto { get; set; }

        public string For { get; set; }

        /// <summary>The first forwarded element of the field, or null when the field is absent.</summary>
        public static ForwardedHeader Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            var header = new ForwardedHeader();
            var first = value.Split(',')[0];
            foreach (var pair in first.Split(';'))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var name = pair.Substring(0, eq).Trim().ToLowerInvariant();
                var v = pair.Substring(eq + 1).Trim().Trim('"');
                switch (name)
                {
                    case "host": header.Host = v; break;
                    case "proto": header.Proto = v; break;
                    case "for": header.For = v; break;
                }
            }
            return header;
        }
    }

    /// <summary>The directives of a Cache-Control field (RFC 7234).</summary>
    public class CacheControlHeader
    {
        public bool Public { get; set; }
        public bool Private { get; set; }
        public bool NoCache { get; set; }
        public bool NoStore { get; set; }
        public bool MustRevalidate { get; set; }
        public bool ProxyRevalidate { get; set; }
        public TimeSpan? MaxAge { get; set; }
        public TimeSpan? SharedMaxAge { get; set; }
        public TimeSpan? MinFresh { get; set; }

        /// <summary>max-stale was given, with or without a limit.</summary>
        public bool MaxStale { get; set; }

        public TimeSpan? MaxStaleLimit { get; set; }

        public CacheControlHeader Clone() => (CacheControlHeader)MemberwiseClone();

        public static CacheControlHeader Parse(string value)
        {
            if (value == null)
            {
                return null;
            }
            var header = new CacheControlHeader();
            foreach (var directive in value.Split(','))
            {
                var eq = directive.IndexOf('=');
                var name = (eq < 0 ? directive : directive.Substring(0, eq)).Trim().ToLowerInvariant();
                var argument = eq < 0 ? null : directive.Substring(eq + 1).Trim().Trim('"');
                switch (name)
                {
                    case "public": header.Public = true; break;
                    case "private": header.Private = true; break;
                    case "no-cache": header.NoCache = true; break;
                    case "no-store": header.NoStore = true; break;
                    case "must-revalidate": header.MustRevalidate = true; break;
                    case "proxy-revalidate": header.ProxyRevalidate = true; break;
                    case "max-age": header.MaxAge = Seconds(argument); break;
                    case "s-maxage": header.SharedMaxAge = Seconds(argument); break;
                    case "min-fresh": header.MinFresh = Seconds(argument); break;
                    case "max-stale":
                        header.MaxStale = true;
                        header.MaxStaleLimit = Seconds(argument);
                        break;
                }
            }
            return header;
        }

        private static TimeSpan? Seconds(string argument)
            => long.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? TimeSpan.FromSeconds(s) : (TimeSpan?)null;
    }

    /// <summary>Header fields collected by name before they are injected into a request.</summary>
    public class HeaderContainer
    {
        public HeaderContainer()
        {
            Backing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public IDictionary<string, string> Backing { get; }

        public string this[string key]
        {
            get => Backing.TryGetValue(key, out var value) ? value : null;
            set => Backing[key] = value;
        }
    }
}
