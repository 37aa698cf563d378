// Stand-in for the maker's shared framework: the name under which the proxy calls the subpath's user form.
namespace Garvovex.Sense.Communication.Communication.Proxy
{
    public static class ProxyUrlSubpathExtensions
    {
        public static string ToUserString(ProxySubpath subpath) => ProxySubpaths.ToUserString(subpath);
    }
}
