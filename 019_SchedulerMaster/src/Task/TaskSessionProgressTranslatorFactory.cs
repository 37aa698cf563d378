/*
 * Picks the status-to-progress translator for this node from a flag in its application config.
 */
using Garvovex.Sense.Common.Configuration;
using Scheduler.Core;

namespace Scheduler.Master.Task
{
    public class TaskSessionProgressTranslatorFactory
    {
        private readonly INodeConfig _nodeConfig;

        public TaskSessionProgressTranslatorFactory(INodeConfig nodeConfig)
        {
            _nodeConfig = nodeConfig;
        }

        public ITaskSessionProgressTranslator Create()
        {
            // When the flag is set, Aborted maps to its own progress value; otherwise the legacy
            // translator turns it into Failure.
            if (_nodeConfig.AppConfig.DisableLegacyTaskEventTriggerBehavior)
            {
                return new TaskSessionProgressTranslator();
            }
            return new LegacyTaskSessionProgressTranslator();
        }
    }
}
