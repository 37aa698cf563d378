/*
 * Loads cookies, all scoped to one URL, into a new CookieContainer on an HttpClientHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientHandlerCookiesExtensions
    {
        public static HttpClientHandler AddCookies(this HttpClientHandler handler, ICollection<Cookie> cookies, string url)
        {
            // Null or empty cookies or a blank URL return the handler untouched, including its
            // existing cookie settings.
            if (cookies == null ||
                !cookies.Any() ||
                string.IsNullOrWhiteSpace(url))
            {
                return handler;
            }

            var cookieContainer = new CookieContainer(cookies.Count);
            var uri = new Uri(url);

            foreach (var cookie in cookies)
            {
                cookieContainer.Add(
                    uri,
                    cookie
                );
            }

            // Any container the handler already had is replaced.
            handler.UseCookies = true;
            handler.CookieContainer = cookieContainer;

            return handler;
        }
    }
}
