/*
 * Records a deleted entity: its object type and ID, when and by whom it was deleted, and its
 * content as a string. There is no Equals override, so comparisons are by reference.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class DeletedEntityInfo 
    {       
        [InCondensedAttribute]
        [DataMember(Name = "objectType", IsRequired = true)]
        public string ObjectType { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "objectID")]
        public Guid ObjectID { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "deletedDate")]
        public DateTime DeletedDate { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "deletedByUser")]
        public string DeletedByUser { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "entityContent")]
        public string EntityContent { get; set; }

        /// <summary>
        /// ObjectID is not set here and keeps Guid.Empty; the strings start empty and DeletedDate
        /// starts at DateTimeUtilities.SQLMinValue.
        /// </summary>
        public DeletedEntityInfo()
        {
            ObjectType = "";
            DeletedDate = DateTimeUtilities.SQLMinValue;
            DeletedByUser = "";
            EntityContent = "";
        }
    }
}
