/*
 * Holds one status entry for an app as a status type, an integer value and a message, serialized
 * under the DataMember names. The constructor sets only the identity, dates and message, so
 * StatusType and StatusValue start at their zero defaults and App starts null. Equals and
 * GetHashCode read the same three status fields on top of the base class result.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// App is serialized but is not part of Equals or GetHashCode, so two statuses with the same
    /// type, value and message compare equal across apps.
    /// </summary>
    [DataContract]
    public class AppStatus : AbstractRepositoryObject, IProxyModelObject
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
        [DataMember(Name = "app")]
        [InCondensed]
        public App App { get; set; }
        [DataMember(Name = "statusType")]
        [InCondensed]
        public StatusTypeEnum StatusType { get; set; }
        [DataMember(Name= "statusValue")]
        [InCondensed]
        public int StatusValue { get; set; }
        [DataMember(Name= "statusMessage")]
        [InCondensed]
        public string StatusMessage { get; set; }

        /// <summary>
        /// StatusType and StatusValue are not assigned here, so they start at the enum's zero value
        /// and 0.
        /// </summary>
        public AppStatus()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            StatusMessage = "";
        }

        public override bool Equals(Object obj)
        {
            AppStatus objAppStatus = obj as AppStatus;
            // Passes when the base class, the type and the value all match, and the messages are
            // either equal non-null strings or both null. A null message never equals "".
            if ((objAppStatus != null) && base.Equals(objAppStatus))
                if ((StatusType.Equals(objAppStatus.StatusType)))
                    if ((StatusValue.Equals(objAppStatus.StatusValue)))
                        if ((StatusMessage != null && StatusMessage.Equals(objAppStatus.StatusMessage)) || (StatusMessage == null && objAppStatus.StatusMessage == null))
                            return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before ^, so each status field hash is scaled by 397 and then
            // XORed in, with a null message adding 0.
            return base.GetHashCode()
                ^ StatusType.GetHashCode() * 397
                ^ StatusValue.GetHashCode() * 397
                ^ (StatusMessage != null ? StatusMessage.GetHashCode() : 0) * 397
                ;
        }
    }
}
