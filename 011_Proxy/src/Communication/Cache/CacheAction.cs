/*
 * Lists three cache decisions: validate the cache, serve from it, or fetch from the server.
 */
namespace Proxy.Communication.Cache
{
    public enum CacheAction
    {
        ValidateCache,
        ServeFromCache,
        FetchFromServer
    }
}
