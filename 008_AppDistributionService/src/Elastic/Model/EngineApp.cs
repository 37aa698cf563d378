/*
 * Data contracts for an app record: its Attributes, a list of privilege strings, and create flags
 * for each resource. Every member is optional and is left out of the output when null or default.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AppDistributionService.Elastic.Model
{
    [DataContract]
    public class EngineApp
    {
        [DataMember(Name = "attributes", IsRequired = false, EmitDefaultValue = false)]
        public Attributes Attributes { get; set; }
        
        [DataMember(Name = "privileges", IsRequired = false, EmitDefaultValue = false)]
        public List<string> Privileges { get; set; }
        
        [DataMember(Name = "create", IsRequired = false, EmitDefaultValue = false)]
        public Create[] Create { get; set; }
    }

    [DataContract]
    public class Create
    {
        [DataMember(Name = "resource", IsRequired = false, EmitDefaultValue = false)]
        public string Resource { get; set; }
        
        /// <summary>
        /// The key is capitalised as "CanCreate". With EmitDefaultValue = false, a false flag is
        /// omitted, so reading a missing key gives false.
        /// </summary>
        [DataMember(Name = "CanCreate", IsRequired = false, EmitDefaultValue = false)]
        public bool CanCreate { get; set; }
    }
}
