/*
 * Serializable pair of string arrays named values and usages. The constructor starts both as empty
 * arrays rather than null, so callers can enumerate them directly.
 */
namespace Proxy.Domain.Model
{
    using System.Runtime.Serialization;

    [DataContract]
    public class EnumDescription
    {
        [DataMember(Name = "values")]
        public string[] Values { get; set; }

        [DataMember(Name = "usages")] 
        public string[] Usages { get; set; }

        public EnumDescription()
        {
            this.Values = new string[] { };
            this.Usages = new string[] { }; 
        }
    }

}
