/*
 * The four outcomes of IUrlParser.ParseUri; UnknownUrl is the default zero value.
 */
namespace Proxy.SessionEstablishment.Parsing
{
    public enum UrlParserResult
    {
        UnknownUrl,
        RedirectToCorrectUrlFormat,
        Success,
        UnmatchedContentSecurityPolicy
    }
}
