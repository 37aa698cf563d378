/*
 * A serializable entry that points at an object through a type string, a Guid and a name string,
 * built on AbstractRepositoryObject. Equals and GetHashCode combine the base comparison with all
 * three.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class SelectionItem : AbstractRepositoryObject, IProxyModelObject
    {
        [DataMember(Name = "id")]
        [InCondensed]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "objectID")]
        public Guid ObjectID { get; set; }

        [DataMember(Name = "objectName")]
        public string ObjectName { get; set; }

        public SelectionItem()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Type = "";
            // ObjectID is not set here and keeps the Guid default. Type and ObjectName start
            // empty, not null.
            ObjectName = "";
        }

        public override bool Equals(object obj)
        {
            var result = obj as SelectionItem;
            // Type and ObjectName use ordinal, case-sensitive matching. The ObjectName clause is
            // written from the non-null side, but like Type it lets null match only null.
            return result != null && 
                   base.Equals((AbstractRepositoryObject)result) &&
                   (Type == null ? result.Type == null : Type.Equals(result.Type)) &&
                   ObjectID.Equals(result.ObjectID) &&
                   (ObjectName != null ? ObjectName.Equals(result.ObjectName) : result.ObjectName == null);
        }

        public override int GetHashCode()
        {
            // Each field hash is multiplied by 397 before the XOR, and a null Type or ObjectName
            // adds 0.
            return base.GetHashCode() ^ (Type != null ? Type.GetHashCode() : 0) * 397 ^ ObjectID.GetHashCode() * 397 ^ (ObjectName != null ? ObjectName.GetHashCode() : 0) * 397;
        }
    }
}
