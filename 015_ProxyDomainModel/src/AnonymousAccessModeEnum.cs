/*
 * Anonymous access modes with fixed numeric values zero through two.
 */
namespace Proxy.Domain.Model
{
    public enum AnonymousAccessModeEnum
    {
        NoAnonymousUser = 0,
        AllowAnonymous = 1,
        AlwaysAnonymous = 2,
    }
}
