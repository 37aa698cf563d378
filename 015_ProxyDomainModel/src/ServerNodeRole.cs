/*
 * A serializable model record that holds the shared repository fields plus one Definition enum,
 * each under the wire name given in its DataMember. Equals and GetHashCode use only the inherited
 * comparison and Definition.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServerNodeRole : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensedAttribute]
        [DataMember(Name = "id")] 
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")] 
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")] 
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "definition")] 
        public DefinitionEnum Definition { get; set; }

        public ServerNodeRole()
        {
            // new Guid() is Guid.Empty, so every newly built instance starts with the same ID
            // until one is assigned.
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as ServerNodeRole;
            if (other == null) return false;
            // Calls the Equals overload chosen for an AbstractRepositoryObject argument, and
            // Definition is compared only if that returns true.
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            return Definition.Equals(other.Definition);
        }

        public override int GetHashCode()
        {
            // Because * binds tighter than ^, this is base ^ (Definition hash * 397), so a
            // Definition hash of 2 contributes 794.
            return base.GetHashCode() ^ Definition.GetHashCode() * 397;
        }
    }
}
