/*
 * Carries an app's attributes as read from the engine's JSON after an import. Every member is
 * optional, and members holding default values are left out when written back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AppDistributionService.Elastic.Model
{
    /// <summary>
    /// The attributes of an app as the engine reports them after an import.
    /// </summary>
    [DataContract]
    public class Attributes
    {
        [DataMember(Name = "id", IsRequired = false, EmitDefaultValue = false)]
        public string AppId { get; set; }

        [DataMember(Name = "name", IsRequired = false, EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "description", IsRequired = false, EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(Name = "owner", IsRequired = false, EmitDefaultValue = false)]
        public string Owner { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so a missing createdDate reads as DateTime.MinValue, which
        /// EmitDefaultValue=false then omits on output; the same applies to ModifiedDate.
        /// </summary>
        [DataMember(Name = "createdDate", IsRequired = false, EmitDefaultValue = false)]
        public DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate", IsRequired = false, EmitDefaultValue = false)]
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Free-form values keyed by name, read as plain objects.
        /// </summary>
        [DataMember(Name = "custom", IsRequired = false, EmitDefaultValue = false)]
        public Dictionary<string, object> Custom { get; set; }
    }
}
