/*
 * Carries a message and a timestamp as a serializable resource. The constructor gives both fields
 * defaults, so a freshly built instance holds an empty message rather than null.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "AliveMessage", FullName = "AliveMessage")]
    public class AliveMessage : IModelObject
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "timestamp")]
        public DateTime Timestamp { get; set; }

        public AliveMessage()
        {
            Message = "";
            Timestamp = DateTimeUtilities.SQLMinValue;
        }
    }
}
