/*
 * Access type values numbered implicitly from zero in declaration order, so inserting a member
 * renumbers every later one.
 */
namespace Proxy.Domain.Model
{
    public enum AccessTypeEnum
    {
        None, UserAccessType, LoginAccessType, AnalyzerAccessType, ProfessionalAccessType, AnalyzerTimeAccessType,
        // members the proxy (011) uses
        Default,
        Login,
        ConnectLogin,
        ConnectRequest,
        Anonymous,
        Unknown,
        ExternalLogin,
        NamedCals,
        LoginSAT
    }
}
