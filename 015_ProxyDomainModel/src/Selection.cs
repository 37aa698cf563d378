/*
 * A serializable container of SelectionItem entries, built on AbstractRepositoryObject. Equals and
 * GetHashCode rely on the base comparison alone. The Items list is never consulted, so two
 * selections with different items can compare equal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class Selection : AbstractRepositoryObject, IProxyModelObject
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
        
        [DataMember(Name = "items")]
        public List<SelectionItem> Items { get; set; }

        public Selection()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // Items starts empty rather than null, so a new selection can be filled straight away.
            Items = new List<SelectionItem>();
        }

        public override  bool Equals(object obj)
        {
            var result = obj as Selection;
            return result != null && 
                   base.Equals((AbstractRepositoryObject)result);
        }

        public override int GetHashCode()
        {
            // This stays in step with Equals: Items plays no part there, so it plays none here
            // either.
            return base.GetHashCode();
        }
    }
}
