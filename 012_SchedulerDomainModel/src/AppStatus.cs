/*
 * Records a status for an App as a type, an integer value and a message, stored as a repository
 * entity. The App reference is serialized with the rest but takes no part in Equals or
 * GetHashCode. So two statuses for different apps match when the base comparison and the three
 * status fields agree. This entity carries no custom property list.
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
    /// <summary>
    /// A status for an App
    /// </summary>
    [DataContract, Resource(Name = "AppStatus", FullName = "AppStatus")]
    public class AppStatus : AbstractRepositoryObject
    {
        /* Standard Entity Items */

        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }


        /* App Status */

        [InCondensed]
        [DataMember(Name = "app")]
        public App App { get; set; }

        [InCondensed]
        [DataMember(Name = "statusType")]
        public StatusTypeEnum StatusType { get; set; }

        [InCondensed]
        [DataMember(Name = "statusValue")]
        public Int32 StatusValue { get; set; }

        [InCondensed]
        [DataMember(Name = "statusMessage")]
        public String StatusMessage { get; set; }
      

        public AppStatus()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            // Only StatusMessage gets a starting value. App stays null, and StatusType and
            // StatusValue keep their defaults (the enum's zero value and 0).
            StatusMessage = "";
        }

        #region - Equatable and overrides -

        public override bool Equals(object obj)
        {
            var other = obj as AppStatus;
            // StatusMessage uses the string == operator, which compares ordinally and treats two
            // nulls as equal, in step with the null guard in GetHashCode.
            return other != null &&
                (base.Equals(other) && StatusType.Equals(other.StatusType) && StatusValue.Equals(other.StatusValue) && StatusMessage == other.StatusMessage);
        }

        public override Int32 GetHashCode()
        {
            // The three fields compared in Equals are hashed, each times 397, and XORed onto the
            // base hash.
            return base.GetHashCode() ^
                (StatusType.GetHashCode() * 397) ^
                (StatusValue.GetHashCode() * 397) ^
                ((StatusMessage != null ? StatusMessage.GetHashCode() : 0) * 397);
        }

        #endregion        
    }
}
