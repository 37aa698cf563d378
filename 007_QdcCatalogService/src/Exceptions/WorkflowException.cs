using System;

namespace QdcCatalogService.Exceptions
{
    /// <summary>
    /// A step failed in a way worth retrying later (the server was busy or unavailable).
    /// </summary>
    [Serializable]
    public class WorkflowException : Exception
    {
        public WorkflowException()
        {
        }

        public WorkflowException(string message) : base(message)
        {
        }

        public WorkflowException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
