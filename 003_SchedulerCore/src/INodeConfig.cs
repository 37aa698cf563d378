/*
 * Groups command-line and app settings, plus a standalone flag computed from the command line.
 */
using Garvovex.Sense.Common.Configuration;

namespace Scheduler.Core
{
    public interface INodeConfig : INodeConfigBase
    {
        NodeConfigCalculatedValue<bool> IsStandalone { get; }

        NodeConfigCommandLine CommandLine { get; }

        NodeConfigAppConfig AppConfig { get; }
    }
}
