// Stand-in for the maker's shared framework: parses header text ("Name: value" lines, optionally after a start
// line) into a collection, as a virtual proxy's additional response headers are stored.
using System;
using System.Collections.Specialized;

namespace Garvovex.Sense.Communication.Communication.Header
{
    public class HttpHeaderParserException : Exception
    {
        public HttpHeaderParserException(string message) : base(message)
        {
        }
    }

    public static class HeaderText
    {
        /// <summary>Empty lines are skipped; a line without a colon or with an empty name throws HttpHeaderParserException.</summary>
        public static NameValueCollection Parse(string headerText, bool hasStartLine)
        {
            var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(headerText)) return result;
            var lines = headerText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (var i = hasStartLine ? 1 : 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Trim().Length == 0) continue;
                var colon = line.IndexOf(':');
                if (colon <= 0 || line.Substring(0, colon).Trim().Length == 0)
                    throw new HttpHeaderParserException("Malformed header line: " + line);
                result.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
            return result;
        }
    }
}
