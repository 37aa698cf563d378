/*
 * Reads user, domain and machine names from System.Environment on each access; ServiceUser joins
 * domain and user with the platform path separator.
 */
using System.IO;

namespace Garvovex.ServiceUtils.Logging.Serilog.InformationProviders
{
    public class SystemInfoProvider : ISystemInfoProvider
    {
        public string User => System.Environment.UserName;
        public string Domain => System.Environment.UserDomainName;
        public string MachineName => System.Environment.MachineName;

        public string ServiceUser => Path.Combine(Domain, User);
    }
}
