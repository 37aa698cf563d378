/*
 * Pairs a counter name with a long value for serialization. The constructor sets Name to an empty
 * string, so a new counter has a non-null Name and a Value of zero.
 */
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "SimplePerformanceCounter", FullName = "SimplePerformanceCounter")]
    public class SimplePerformanceCounter : IModelObject
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "value")]
        public long Value { get; set; }

        public SimplePerformanceCounter()
        {
            Name = "";
        }
    }
}
