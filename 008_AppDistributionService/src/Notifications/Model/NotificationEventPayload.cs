/*
 * Defines the data contract for a notification event: change type, entity id and the names of
 * changed properties. ToString reflects over the runtime type's public properties, so derived
 * payloads print their own properties as well.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace AppDistributionService.Notifications.Model
{
    [DataContract]
    public class NotificationEventPayload
    {
        /// <summary>
        /// EmitDefaultValue false drops the enum's default value from serialized output.
        /// </summary>
        [DataMember(Name = "changeType", IsRequired = false, EmitDefaultValue = false)]
        public ChangeType ChangeType { get; set; }

        [DataMember(Name = "entityId", IsRequired = true, EmitDefaultValue = false)]
        public string ResourceId { get; set; }

        [DataMember(Name = "entityChangedProperties", IsRequired = false, EmitDefaultValue = false)]
        public List<string> EntityChangedProperties { get; set; }

        public override string ToString()
        {
            return string.Join("\n", this.GetType().GetProperties().Select(p => {                
                // A null value fails this type check and prints as "Name - "; only an exact
                // List<string> is joined, e.g. ["a","b"] gives "EntityChangedProperties - a, b".
                if (p.GetValue(this)?.GetType() != typeof(List<string>)){
                    return $"{p.Name} - {p.GetValue(this)}";
                }
                else {
                    var list = p.GetValue(this) as IList<string>;
                    return $"{p.Name} - {string.Join(", ", list)}";
                }
            }
            ));
        }
    }
}
