/*
 * String helpers that split URL parts at the first matching delimiter; null or whitespace input
 * gives an empty string, or -1 for the port.
 */
using System;

namespace Proxy.Util
{
	public static class UriStringExtensions
	{
		public static string StripScheme(this string url)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				return string.Empty;
			}

			var index = url.IndexOf("://", StringComparison.Ordinal);
			return index != -1 ? url.Substring(index + 3) : url;
		}

		public static string StripPort(this string host)
		{
			if (string.IsNullOrWhiteSpace(host))
			{
				return string.Empty;
			}

			var index = host.IndexOf(':');
			return index != -1 ? host.Substring(0, index) : host;
		}

		public static int ExtractPort(this string host)
		{
			if (string.IsNullOrWhiteSpace(host))
			{
				return -1;
			}

			int port;
			var index = host.IndexOf(':');
			// host:443 gives 443, while host and host:abc both give -1.
			return index != -1 && int.TryParse(host.Substring(index + 1), out port) ? port : -1;
		}

		public static string StripQuery(this string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return string.Empty;
			}

			var index = path.IndexOf("?", StringComparison.OrdinalIgnoreCase);
			return index != -1 ? path.Substring(0, index) : path;
		}

		public static string ExtractQuery(this string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return string.Empty;
			}

			var index = path.IndexOf("?", StringComparison.OrdinalIgnoreCase);
			// a/b?x=1 gives x=1; without a question mark the result is empty.
			return index != -1 ? path.Substring(index + 1) : string.Empty;
		}
	}
}
