/*
 * Answers whether a task can be executed, naming the host and any error. Both strings start empty
 * rather than null, and CanExecuteTask starts false, so a default response is a refusal with no
 * message.
 */
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "TaskVerificationResponse", FullName = "TaskVerificationResponse")]
    public class TaskVerificationResponse : IModelObject
    {
        [DataMember(Name = "canExecuteTask")]
        public bool CanExecuteTask { get; set; }

        [DataMember(Name = "errorMessage")]
        public string ErrorMessage { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        public TaskVerificationResponse()
        {
            ErrorMessage = "";
            HostName = "";
        }
    }
}
