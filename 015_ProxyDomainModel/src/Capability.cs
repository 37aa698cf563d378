/*
 * Pairs a capability flag string with an enabled switch and a description; with no constructor the
 * strings start null and Enabled false, and equality is by reference.
 */
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    
    public class Capability : IProxyModelObject
    {
        [DataMember(Name = "flag")]
        public string Flag { get; set; }

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
