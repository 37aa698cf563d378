// Stand-in for the maker's shared framework: the HTTP/1.1 message head (start line and header
// fields) that the proxy reads, changes and writes back to the other side.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Garvovex.Sense.Communication.Communication;

namespace Garvovex.Sense.Communication.Communication.Header
{
    public interface IHttpHeaders
    {
        /// <summary>The start line as it would be written, e.g. "GET /hub/ HTTP/1.1".</summary>
        string FirstLine { get; }

        string Version { get; set; }

        /// <summary>
        /// The value of a field, names compared without case; repeated fields read as one
        /// comma-joined value. Setting replaces every field of that name; null removes them.
        /// </summary>
        string this[string key] { get; set; }

        /// <summary>The distinct field names, in the order they first appear.</summary>
        IEnumerable<string> HeaderKeys { get; }

        bool ContainsKey(string key);

        /// <summary>True when one of the comma-separated values of the field equals value, ignoring case.</summary>
        bool ContainsKeyWithValue(string key, string value);

        /// <summary>Adds a field, keeping any earlier field of the same name.</summary>
        void Add(string key, string value);

        bool Remove(string key);

        /// <summary>
        /// Writes the head, ended by an empty line. omitCookies leaves out Cookie and Set-Cookie
        /// fields; persistent adds "Connection: keep-alive" where the head names no Connection.
        /// </summary>
        void WriteToStream(bool omitCookies, IAsyncStream stream, Action onComplete, Action<Exception> onError, bool persistent = false);
    }

    public abstract class HttpHeaders : IHttpHeaders
    {
        private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        protected HttpHeaders()
        {
            Version = "HTTP/1.1";
        }

        public abstract string FirstLine { get; }

        public string Version { get; set; }

        public string this[string key]
        {
            get
            {
                var values = _fields.Where(f => Same(f.Key, key)).Select(f => f.Value).ToList();
                return values.Count == 0 ? null : string.Join(", ", values);
            }
            set
            {
                var index = _fields.FindIndex(f => Same(f.Key, key));
                _fields.RemoveAll(f => Same(f.Key, key));
                if (value == null)
                {
                    return;
                }
                var field = new KeyValuePair<string, string>(key, value);
                if (index < 0)
                {
                    _fields.Add(field);
                }
                else
                {
                    _fields.Insert(index, field);
                }
            }
        }

        public IEnumerable<string> HeaderKeys => _fields.Select(f => f.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Every field in order, repeated names included.</summary>
        public IEnumerable<KeyValuePair<string, string>> Fields => _fields.ToList();

        public bool ContainsKey(string key) => _fields.Any(f => Same(f.Key, key));

        public bool ContainsKeyWithValue(string key, string value)
        {
            return _fields.Where(f => Same(f.Key, key))
                .SelectMany(f => f.Value.Split(','))
                .Any(v => string.Equals(v.Trim(), value, StringComparison.OrdinalIgnoreCase));
        }

        public void Add(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            _fields.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
        }

        public bool Remove(string key) => _fields.RemoveAll(f => Same(f.Key, key)) > 0;

        public void WriteToStream(bool omitCookies, IAsyncStream stream, Action onComplete, Action<Exception> onError, bool persistent = false)
        {
            if (stream == null)
            {
                onError(new ArgumentNullException(nameof(stream)));
                return;
            }
            var bytes = ToBytes(omitCookies, persistent);
            stream.Write(bytes, 0, bytes.Length, onComplete, onError);
        }

        public byte[] ToBytes(bool omitCookies = false, bool persistent = false)
        {
            var sb = new StringBuilder();
            sb.Append(FirstLine).Append("\r\n");
            foreach (var field in _fields)
            {
                if (omitCookies && (Same(field.Key, "Cookie") || Same(field.Key, "Set-Cookie")))
                {
                    continue;
                }
                sb.Append(field.Key).Append(": ").Append(field.Value).Append("\r\n");
            }
            if (persistent && !ContainsKey("Connection"))
            {
                sb.Append("Connection: keep-alive\r\n");
            }
            sb.Append("\r\n");
            // Header text is ISO-8859-1 on the wire; this keeps every byte as it was read.
            return Encoding.GetEncoding(28591).GetBytes(sb.ToString());
        }

        public override string ToString() => Encoding.GetEncoding(28591).GetString(ToBytes());

        protected void CopyFieldsTo(HttpHeaders target)
        {
            target.Version = Version;
            target._fields.AddRange(_fields);
        }

        /// <summary>An HTTP date (RFC 7231) of a field, or null when absent or not a date.</summary>
        protected DateTime? GetDate(string key)
        {
            var value = this[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                ? date
                : (DateTime?)null;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
