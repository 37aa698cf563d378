// Stand-in for the maker's shared framework: the head of an HTTP response.
using System;
using System.Globalization;

namespace Garvovex.Sense.Communication.Communication.Header
{
    public interface IHttpResponseHeaders : IHttpHeaders
    {
        /// <summary>The status code as sent, e.g. "200".</summary>
        string Code { get; set; }

        string Reason { get; set; }

        /// <summary>Cache-Control as parsed, or as last set; null when the response has none.</summary>
        CacheControlHeader CacheControl { get; set; }

        DateTime? Date { get; }

        DateTime? Expires { get; }

        /// <summary>The Age field in seconds, or null.</summary>
        TimeSpan? Age { get; }

        void AddSetCookie(string cookie);

        /// <summary>An independent copy: changes to either leave the other as it was.</summary>
        IHttpResponseHeaders GetCopy();
    }

    public class HttpResponseHeaders : HttpHeaders, IHttpResponseHeaders
    {
        private CacheControlHeader _cacheControl;
        private bool _cacheControlSet;

        public string Code { get; set; }

        public string Reason { get; set; }

        public override string FirstLine => Version + " " + Code + " " + Reason;

        public CacheControlHeader CacheControl
        {
            get => _cacheControlSet ? _cacheControl : CacheControlHeader.Parse(this["Cache-Control"]);
            set
            {
                _cacheControl = value;
                _cacheControlSet = true;
            }
        }

        public DateTime? Date => GetDate("Date");

        public DateTime? Expires => GetDate("Expires");

        public TimeSpan? Age
        {
            get
            {
                var value = this["Age"];
                return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
                    ? TimeSpan.FromSeconds(seconds)
                    : (TimeSpan?)null;
            }
        }

        public void AddSetCookie(string cookie) => Add("Set-Cookie", cookie);

        public IHttpResponseHeaders GetCopy()
        {
            var copy = new HttpResponseHeaders { Code = Code, Reason = Reason };
            CopyFieldsTo(copy);
            if (_cacheControlSet)
            {
                copy.CacheControl = _cacheControl?.Clone();
            }
            return copy;
        }
    }
}
