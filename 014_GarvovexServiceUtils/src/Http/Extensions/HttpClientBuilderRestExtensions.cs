/*
 * Sets a client's base address and default JSON, gzip and en-US request headers. It does this
 * either at once on an HttpClient, or later through HttpClientBuilder client configurators that
 * run when Build is called.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientBuilderRestExtensions
    {
        /// <summary>
        /// Referring to the const declared below works because constants are compile-time values;
        /// these header objects are shared by every client configured here.
        /// </summary>
        private static readonly MediaTypeWithQualityHeaderValue ApplicationJsonHeader =
            new MediaTypeWithQualityHeaderValue(ApplicationJson);
        private const string ApplicationJson = "application/json";

        private static readonly StringWithQualityHeaderValue GzipHeader =
            new StringWithQualityHeaderValue("gzip");

        private static readonly StringWithQualityHeaderValue DefaultLanguageHeader =
            new StringWithQualityHeaderValue("en-US");

        public static HttpClientBuilder SetBaseAddress(this HttpClientBuilder builder, string url)
        {
            return builder.AddClientConfigurator(client => SetBaseAddress(client, url));
        }

        public static HttpClientBuilder SetDefaultHeaders(this HttpClientBuilder builder)
        {
            return builder.AddClientConfigurator(client => SetDefaultHeaders(client));
        }

        public static HttpClient SetBaseAddress(this HttpClient client, string url)
        {
            // Appending a missing trailing slash makes relative paths extend the base path: base
            // path /api becomes /api/, so a request for items resolves to /api/items instead of
            // replacing api with items.
            client.BaseAddress = new UriBuilder(url + (url.EndsWith("/") ? string.Empty : "/")).Uri;
            return client;
        }

        public static HttpClient SetDefaultHeaders(this HttpClient client)
        {
            client.DefaultRequestHeaders.Accept.Add(ApplicationJsonHeader);
            client.DefaultRequestHeaders.AcceptEncoding.Add(GzipHeader);
            client.DefaultRequestHeaders.AcceptLanguage.Add(DefaultLanguageHeader);

            return client;
        }
    }
}
