/*
 * Reports an integer load figure for the endpoint at Uri under an identifier. Uri is the only
 * reference field, and it defaults to an empty string, so a fresh instance holds no nulls.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "CurrentLoad", FullName = "CurrentLoad")]
    public class CurrentLoad : IModelObject
    {
        [DataMember(Name = "load")]
        public int Load { get; set; }

        [DataMember(Name = "uri")]
        public string Uri { get; set; }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        public CurrentLoad()
        {
            Uri = "";
        }
    }
}
