/*
 * Data contract of a stored app part: its name, engine object id, owning App, content hash and
 * size, under the JSON names given by its DataMember attributes; id and name are marked
 * InCondensed. The constructor sets only the two dates and ModifiedByUserName. As a result, ID is
 * the empty Guid, Size is 0, and Name, EngineObjectId, ContentHash and App start out null.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    /// <summary>
    /// A stored part of an app; ModelInformationProvider maps IAppComponent to it.
    /// </summary>
    [DataContract]
    [Resource(Name = "AppComponent", FullName = "AppComponent")]
    public class AppComponent : AbstractRepositoryObject, IAppComponent
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "engineObjectId")]
        public string EngineObjectId { get; set; }

        [DataMember(Name = "app")]
        public App App { get; set; }

        [DataMember(Name = "contentHash")]
        public string ContentHash { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }

        /// <summary>
        /// Unlike App, Name is not set to an empty string here, so a new AppComponent has a null
        /// Name.
        /// </summary>
        public AppComponent()
        {
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
        }
    }
}
