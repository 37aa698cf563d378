/*
 * Builds a relative resource path with an optional query string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Garvovex.ServiceUtils.Http
{
    public class QueryHelper
    {
        public static string CreateUri(string resource, Dictionary<string, string> parameters)
        {
            // Values are URL-encoded (a space becomes +) and null values become empty, while keys
            // are used as given; a null or empty dictionary adds no question mark.
            string queryString = parameters == null
                ? null
                : string.Join("&", parameters.Keys.Select(k => k + "=" + WebUtility.UrlEncode(parameters[k] ?? string.Empty)));

            string query = RemoveExtraSlashes(resource);

            return !string.IsNullOrEmpty(queryString)
                ? $"{query}?{queryString}"
                : query;
        }

        private static string RemoveExtraSlashes(string query)
        {
            // Collapses slash runs, then strips leading and trailing slashes: "//api///items/"
            // with {q: "a b"} gives "api/items?q=a+b".
            var path = System.Text.RegularExpressions.Regex.Replace(query, @"\/+", "/");
            path = System.Text.RegularExpressions.Regex.Replace(path, @"^\/+|\/+$", string.Empty);
            return path;
        }
    }
}
