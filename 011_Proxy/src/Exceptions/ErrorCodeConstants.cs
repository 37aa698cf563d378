/*
 * Each error code is the ProxyErrorCode. prefix followed by a number. For example,
 * PROXY_SESSION_ESTABLISHMENT_NO_SERVICE becomes ProxyErrorCode.1000.
 */
namespace Proxy.Exceptions
{
    public static class ErrorCodeConstants
    {
        public const string PROXY_ERROR_CODE_PREFIX = "ProxyErrorCode.";

        public const string PROXY_SESSION_ESTABLISHMENT_NO_SERVICE = PROXY_ERROR_CODE_PREFIX + "1000";

        public const string PROXY_SESSION_ESTABLISHMENT_LOAD_BALANCING_NO_ENGINES_FOR_APP = PROXY_ERROR_CODE_PREFIX + "1001";
    }
}
