/*
 * Data contract of an app as the repository sends it, with the JSON names given by the DataMember
 * attributes and with id and name marked InCondensed. The constructor gives a new instance the
 * empty Guid, SQLMinValue dates and empty strings. Owner is left null.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model
{
    /// <summary>
    /// An app of the repository, as the tasks and sessions reference it.
    /// </summary>
    [DataContract]
    [Resource(Name = "App", FullName = "App")]
    public class App : AbstractRepositoryObject, IModelObject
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

        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        /// <summary>
        /// Owner stays null here, so code reading it must allow for a missing owner.
        /// </summary>
        public App()
        {
            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Name = "";
        }
    }
}
