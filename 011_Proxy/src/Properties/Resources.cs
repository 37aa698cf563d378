namespace Proxy.Properties
{
    /// <summary>
    /// The proxy's built-in HTML pages. The error page takes [0] code, [1] description,
    /// [2] message, [3] help URL base and [4] support message; the logged-out page takes
    /// %%target_uri%%.
    /// </summary>
    internal static class Resources
    {
        public static string ErrorPageTemplate =>
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>[0] [1]</title></head>" +
            "<body><h1>[0] [1]</h1><p>[2]</p><p>[4]</p><p><a href=\"[3]\">Help</a></p></body></html>";

        public static string LoggedOutPage =>
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Logged out</title></head>" +
            "<body><h1>You are logged out</h1><p><a href=\"%%target_uri%%\">Log in again</a></p></body></html>";
    }
}
