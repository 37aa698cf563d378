using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AppDistributionService.Elastic.Model
{
    [DataContract]
    public class Links
    {
        /// <summary>
        /// Starts empty, so it is non-null when the JSON has no "next" key.
        /// </summary>
        [DataMember(Name = "next", IsRequired = false, EmitDefaultValue = true)]
        public Dictionary<string, string> Next { get; set; } = new Dictionary<string, string>();
    }
}
