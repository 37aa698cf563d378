/*
 * Records whether the endpoint at Uri was alive at its last check. The constructor sets an empty
 * Uri and sets LastCheckTimestamp to DateTimeUtilities.SQLMinValue, leaving IsAlive false until a
 * check sets it.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "ConnectionStatus", FullName = "ConnectionStatus")]
    public class ConnectionStatus : IModelObject
    {
        [DataMember(Name = "uri")]
        public string Uri { get; set; }

        [DataMember(Name = "lastCheckTimestamp")]
        public DateTime LastCheckTimestamp { get; set; }

        [DataMember(Name = "isAlive")]
        public bool IsAlive { get; set; }

        public ConnectionStatus()
        {
            Uri = "";
            LastCheckTimestamp = DateTimeUtilities.SQLMinValue;
        }
    }
}
