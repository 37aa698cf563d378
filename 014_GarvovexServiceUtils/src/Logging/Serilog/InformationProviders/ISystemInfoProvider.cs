/*
 * Supplies user, domain, machine and service-account names to the Serilog logging code.
 */
namespace Garvovex.ServiceUtils.Logging.Serilog.InformationProviders
{
    public interface ISystemInfoProvider
    {
        string User { get; }
        string Domain { get; }
        string MachineName { get; }
        string ServiceUser { get; }
    }
}
