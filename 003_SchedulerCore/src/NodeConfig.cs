/*
 * IsStandalone is true when RunAsStandalone is set or Bootstrap is anything but None. For example,
 * Install with RunAsStandalone false gives true. The lambda reads CommandLine each time it is
 * invoked.
 */
using Garvovex.Sense.Common.Configuration;

namespace Scheduler.Core
{
    internal class NodeConfig : INodeConfig, INodeConfigBase
    {
        public NodeConfigCommandLine CommandLine { get; } = new NodeConfigCommandLine();

        public NodeConfigAppConfig AppConfig { get; } = new NodeConfigAppConfig();

        public NodeConfig()
        {
            IsStandalone = new NodeConfigCalculatedValue<bool>(() =>
                (bool)CommandLine.RunAsStandalone || (BootstrapMode)CommandLine.Bootstrap != BootstrapMode.None);
        }

        public NodeConfigCalculatedValue<bool> IsStandalone { get; }
    }
}
