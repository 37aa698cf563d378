/*
 * Describes an archived log entry by identifier, location and size. Only Location gets a default,
 * an empty string; Id and Size keep their type defaults until set.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "ArchivedScriptLog", FullName = "ArchivedScriptLog")]
    public class ArchivedScriptLog : IModelObject
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }

        public ArchivedScriptLog()
        {
            Location = "";
        }
    }
}
