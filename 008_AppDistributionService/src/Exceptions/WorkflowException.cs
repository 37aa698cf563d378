/*
 * HandlerBase.RunWorkflow rethrows this exception type to end its deployment loop, while other
 * exceptions there are logged and skipped. The protected constructor supports deserialization
 * under [Serializable].
 */
using System;
using System.Runtime.Serialization;

namespace AppDistributionService.Exceptions
{
    [Serializable]
    public class WorkflowException : Exception
    {
        public WorkflowException()
        {
        }

        public WorkflowException(string message) : base(message)
        {
        }

        public WorkflowException(string message, Exception inner) : base(message,
            inner)
        {
        }

        protected WorkflowException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
