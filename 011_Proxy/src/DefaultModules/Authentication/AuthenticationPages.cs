/*
 * Picks the template, fills in the encoded values, and sends the page as the whole response, which
 * is then closed.
 */
using System.Net;
using System.Text;
using System.Web;

namespace Proxy.DefaultModules.Authentication
{
    /// <summary>
    /// Writes the login module's HTML answers; templates come from the proxy service settings and
    /// take %%message%% (and the form %%target_id%%), a built-in page is used when a template is
    /// empty.
    /// </summary>
    internal static class AuthenticationPages
    {
        /// <summary>
        /// The username and pwd input names are the fields the form handler reads from the POST
        /// body.
        /// </summary>
        public const string DefaultForm =
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Log in</title></head><body>" +
            "<form method=\"post\"><input type=\"hidden\" name=\"targetId\" value=\"%%target_id%%\">" +
            "<p>User name <input name=\"username\"></p><p>Password <input name=\"pwd\" type=\"password\"></p>" +
            "<p>%%message%%</p><button type=\"submit\">Log in</button></form></body></html>";

        public const string DefaultError =
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Authentication</title></head><body><p>%%message%%</p></body></html>";

        public static void Write(HttpListenerContext context, int statusCode, string template, string defaultTemplate, string message, string targetId = null)
        {
            // A null or empty template falls back to the built-in page; the message is
            // HTML-encoded for body text and the target id attribute-encoded for the value=""
            // slot, so a target id such as a"b cannot break out of the attribute.
            var page = (string.IsNullOrEmpty(template) ? defaultTemplate : template)
                .Replace("%%message%%", HttpUtility.HtmlEncode(message ?? string.Empty))
                .Replace("%%target_id%%", HttpUtility.HtmlAttributeEncode(targetId ?? string.Empty));
            var bytes = Encoding.UTF8.GetBytes(page);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/html; charset=utf-8";
            // The length is the UTF-8 byte count, not the character count: "é" is one char but two
            // bytes, so page.Length would be too short.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing ends the response here, so callers must not write to it after Write returns.
            context.Response.Close();
        }
    }
}
