/*
 * Describes a data connection (owner, name, connection string, type, engine object id,
 * credentials, logon mode and architecture, plus tags and custom properties) as a repository
 * entity. The constructor sets every string except Password to empty and creates empty tag and
 * custom property lists. Owner and Password stay null, and the two enums keep their zero values.
 * Equals and GetHashCode cover the base result and every scalar member, including Password, LogOn
 * and Architecture. Neither covers Owner, Tags or CustomProperties, so the two methods stay
 * consistent with each other.
 */
using Newtonsoft.Json;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Resource(Name = "DataConnection", FullName = "DataConnection")]
    public class DataConnection : AbstractRepositoryObject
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }


        /* Data Connection */

        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public String Name { get; set; }

        [InCondensed]
        [DataMember(Name = "connectionstring")]
        public String Connectionstring { get; set; }

        [InCondensed]
        [DataMember(Name = "type")]
        public String Type { get; set; }

        [InCondensed]
        [DataMember(Name = "engineObjectId")]
        public String EngineObjectId { get; set; }

        [InCondensed]
        [DataMember(Name = "username")]
        public String Username { get; set; }

        /// <summary>
        /// The constructor does not set Password, so it is the one string member that starts null;
        /// the null guards in Equals and GetHashCode cover it.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "password")]
        public String Password { get; set; }

        [InCondensed]
        [DataMember(Name = "logOn")]
        public LogOnEnum LogOn { get; set; }

        [InCondensed]
        [DataMember(Name = "architecture")]
        public ArchitectureEnum Architecture { get; set; }


        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        public DataConnection()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            Name = "";
            Connectionstring = "";
            Type = "";
            EngineObjectId = "";
            Username = "";

            Tags = new List<Tag>();
        }

        #region - Equatable and overrides -

        public override bool Equals(object obj)
        {
            var other = obj as DataConnection;
            // Each string pair is compared with ordinal String.Equals, a pair of nulls counts as
            // equal, and the enums compare by value. A connection whose Password is null therefore
            // differs from one whose Password is empty.
            return other != null &&
                (base.Equals(other) && (Name == null ? other.Name == null : Name.Equals(other.Name)) 
                                    && (Connectionstring == null ? other.Connectionstring == null : Connectionstring.Equals(other.Connectionstring)) 
                                    && (Type == null ? other.Type == null : Type.Equals(other.Type))
                                    && (EngineObjectId == null ? other.EngineObjectId == null : EngineObjectId.Equals(other.EngineObjectId))
                                    && (Username == null ? other.Username == null : Username.Equals(other.Username))
                                    && (Password == null ? other.Password == null : Password.Equals(other.Password))
                                    && (LogOn.Equals(other.LogOn)) 
                                    && (Architecture.Equals(other.Architecture)));
        }

        public override int GetHashCode()
        {
            // The fields hashed match those compared in Equals, so connections that compare equal
            // share a hash code as long as the base hash follows the base comparison. Each null
            // string contributes 0.
            return base.GetHashCode() ^
                (Name != null ? Name.GetHashCode() : 0) * 397 ^
                (Connectionstring != null ? Connectionstring.GetHashCode() : 0) * 397 ^
                (Type != null ? Type.GetHashCode() : 0) * 397 ^
                (EngineObjectId != null ? EngineObjectId.GetHashCode() : 0) * 397 ^
                (Username != null ? Username.GetHashCode() : 0) * 397 ^
                (Password != null ? Password.GetHashCode() : 0) * 397 ^
                LogOn.GetHashCode() * 397 ^ 
                Architecture.GetHashCode() * 397
                ;
        }

        #endregion
    }
}
