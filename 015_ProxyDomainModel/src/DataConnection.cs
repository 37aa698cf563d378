/*
 * Describes a data connection: its name, connection string, type, engine object id, credentials,
 * log-on mode and architecture, plus an owner, tags and custom properties. Equals extends the base
 * comparison with every scalar setting, including Password and the two enums. GetHashCode mixes
 * the same fields into the base hash. Owner, Tags and CustomProperties take no part in either.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class DataConnection : AbstractRepositoryObject, IProxyModelObject
    {
        #region AbstractRepositoryObject fields

        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        #endregion

        [DataMember(Name = "owner")] 
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The serialized name is "connectionstring" in lower case, unlike the camel case of most
        /// members here.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "connectionstring")]
        public string Connectionstring { get; set; }

        [InCondensed]
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [InCondensed]
        [DataMember(Name = "engineObjectId")]
        public string EngineObjectId { get; set; }

        [InCondensed]
        [DataMember(Name = "username")]
        public string Username { get; set; }

        /// <summary>
        /// Unlike the other strings, Password is not set by the constructor, so it starts null;
        /// Equals and GetHashCode both handle that.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// The constructor sets neither LogOn nor Architecture, so both start at their enum's zero
        /// value.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "logOn")]
        public LogOnEnum LogOn { get; set; }

        [InCondensed]
        [DataMember(Name = "architecture")]
        public ArchitectureEnum Architecture { get; set; }
        
        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        /// Strings other than Password start empty and Tags starts as an empty list; Owner stays
        /// null.
        /// </summary>
        public DataConnection()
        {
            ID = Guid.Empty;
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

        public override bool Equals(object obj)
        {
            var other = obj as DataConnection;
            if (other == null) return false;
            // The protected base overload checks ID, both dates, ModifiedByUserName and SchemaPath
            // before any connection field is looked at.
            if (!Equals((AbstractRepositoryObject)other)) return false;
            if (Name == null ? other.Name != null : !Name.Equals(other.Name)) return false;
            if (Connectionstring == null ? other.Connectionstring != null : !Connectionstring.Equals(other.Connectionstring)) return false;
            if (Type == null ? other.Type != null : !Type.Equals(other.Type)) return false;
            if (EngineObjectId == null ? other.EngineObjectId != null : !EngineObjectId.Equals(other.EngineObjectId)) return false;
            if (Username == null ? other.Username != null : !Username.Equals(other.Username)) return false;
            // Two null Passwords count as equal, but null and "" do not: with this.Password null
            // and other.Password "", the null branch returns true and Equals returns false.
            if (Password == null ? other.Password != null : !Password.Equals(other.Password)) return false;
            if (!LogOn.Equals(other.LogOn)) return false;
            if (!Architecture.Equals(other.Architecture)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (Connectionstring != null ? Connectionstring.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (Type != null ? Type.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (EngineObjectId != null ? EngineObjectId.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (Username != null ? Username.GetHashCode() : 0)*397;    
            // A null Password adds 0*397 = 0, so a new connection hashes as if the field were not
            // there.
            hashCode = hashCode ^ (Password != null ? Password.GetHashCode() : 0)*397;    
            // Enum GetHashCode is based on the underlying value, so the hash follows the same
            // values that Equals compares.
            hashCode = hashCode ^ LogOn.GetHashCode()*397;
            hashCode = hashCode ^ Architecture.GetHashCode()*397;
            return hashCode;
        }
    }
}
