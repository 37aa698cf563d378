/*
 * Command-line options and their defaults: not standalone, Bootstrap None, an empty slave
 * argument, recording and API log context off, and no active trace facilities. NodeConfig reads
 * RunAsStandalone and Bootstrap to derive IsStandalone.
 */
using Garvovex.Sense.Common.Configuration;
using Scheduler.Monitoring.Logging;

namespace Scheduler.Core
{
    public class NodeConfigCommandLine : INodeConfigBase
    {
        public NodeConfigValue<bool> RunAsStandalone { get; } = (NodeConfigValue<bool>)false;

        public NodeConfigValue<BootstrapMode> Bootstrap { get; } = (NodeConfigValue<BootstrapMode>)BootstrapMode.None;

        public NodeConfigValue<string> SlaveArgument { get; } = (NodeConfigValue<string>)string.Empty;

        public NodeConfigValue<bool> RecordCommunication { get; } = (NodeConfigValue<bool>)false;

        public NodeConfigValue<bool> EnableApiLogContext { get; } = (NodeConfigValue<bool>)false;

        public NodeConfigValue<NodeConfigList<TraceLogFacility>> ActiveTraceLogFacilities { get; } =
            (NodeConfigValue<NodeConfigList<TraceLogFacility>>)new NodeConfigList<TraceLogFacility>();
    }
}
