/*
 * Defines a user record on top of the repository base, holding identity, directory, roles,
 * attributes, tags and status flags. The constructor fills every member with a non-null default.
 * Equals and GetHashCode extend the base comparison with the scalar fields only, so two users
 * whose lists or roles differ still compare equal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "User", FullName = "User")]
    public class User : AbstractRepositoryObject
    {
        /// <summary>
        /// Re-declares the base's abstract members with their DataMember names; ID, UserId,
        /// UserDirectory and Name are also marked InCondensed.
        /// </summary>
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

        [InCondensed]
        [DataMember(Name = "userId")]
        public string UserId { get; set; }

        [InCondensed]
        [DataMember(Name = "userDirectory")]
        public string UserDirectory { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "roles")]
        public string[] Roles { get; set; }

        [DataMember(Name = "attributes")]
        public List<UserAttribute> Attributes { get; set; }

        [DataMember(Name = "inactive")]
        public bool Inactive { get; set; }

        [DataMember(Name = "removedExternally")]
        public bool RemovedExternally { get; set; }

        [DataMember(Name = "blacklisted")]
        public bool Blacklisted { get; set; }

        [DataMember(Name = "deleteProhibited")]
        public bool DeleteProhibited { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        public User()
        {
            // The Guid is not generated here, so every new User gets the same ID and, with the
            // other defaults, two fresh instances compare equal until fields are assigned.
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            UserId = "";
            UserDirectory = "";
            Name = "";
            // An empty array rather than null lets callers enumerate Roles without a null check.
            Roles = new string[0];
            Attributes = new List<UserAttribute>();
            Inactive = false;
            RemovedExternally = false;
            Blacklisted = false;
            DeleteProhibited = false;
            Tags = new List<Tag>();
        }

        /// <summary>
        /// The as-cast rejects other AbstractRepositoryObject subclasses, such as UserAttribute,
        /// even when their base fields match; CustomProperties, Roles, Attributes and Tags are not
        /// compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as User;
            if (other == null) return false;
            return base.Equals(other) &&
                   UserId == other.UserId &&
                   UserDirectory == other.UserDirectory &&
                   Name == other.Name &&
                   Inactive.Equals(other.Inactive) &&
                   RemovedExternally.Equals(other.RemovedExternally) &&
                   Blacklisted.Equals(other.Blacklisted) &&
                   DeleteProhibited.Equals(other.DeleteProhibited);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes in exactly the fields Equals compares, so equal users hash equally; a
                // change to the compared fields has to be made in both methods.
                var hashCode = base.GetHashCode();
                hashCode = hashCode ^ (UserId != null ? UserId.GetHashCode() : 0)*397;
                hashCode = hashCode ^ (UserDirectory != null ? UserDirectory.GetHashCode() : 0)*397;
                hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;
                hashCode = hashCode ^ Inactive.GetHashCode()*397;
                hashCode = hashCode ^ RemovedExternally.GetHashCode()*397;
                hashCode = hashCode ^ Blacklisted.GetHashCode()*397;
                hashCode = hashCode ^ DeleteProhibited.GetHashCode()*397;
                return hashCode;
            }
        }
    }
}
