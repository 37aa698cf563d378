/*
 * Records one deleted entity: its type name, its ID, when and by whom it was deleted, and its
 * content as a string. It implements IModelObject directly instead of deriving from
 * AbstractRepositoryObject. It overrides neither Equals nor GetHashCode, so instances compare by
 * reference.
 */
using Newtonsoft.Json;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Resource(Name = "DeletedEntityInfo", FullName = "DeletedEntityInfo")]
    public class DeletedEntityInfo : IModelObject
    {
        [InCondensed]
        [DataMember(Name = "objectType")]
        public String ObjectType { get; set; }

        [InCondensed]
        [DataMember(Name = "objectID")]
        public Guid ObjectID { get; set; }

        [InCondensed]
        [DataMember(Name = "deletedDate")]
        public DateTime DeletedDate { get; set; }

        [InCondensed]
        [DataMember(Name = "deletedByUser")]
        public String DeletedByUser { get; set; }

        [InCondensed]
        [DataMember(Name = "entityContent")]
        public String EntityContent { get; set; }


        public DeletedEntityInfo()
        {
            ObjectType = "";
            // ObjectID is not set and keeps Guid.Empty as the struct default.
            DeletedDate = DateTimeUtilities.SQLMinValue;
            DeletedByUser = "";
            EntityContent = "";
        }
    }


}
