/*
 * Holds one user record with its identity strings, status flags and lists of custom properties,
 * roles, attributes and tags, serialized under the DataMember names. The constructor gives every
 * collection a new empty instance and every string an empty value, so callers can add items or
 * read values right away. Equals and GetHashCode use only UserId, UserDirectory, Name and the four
 * flags on top of the base class result. The collections never affect equality.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// CustomProperties, Roles, Attributes and Tags are serialized but are not compared or hashed,
    /// so two users that differ only in roles or attributes still compare equal.
    /// </summary>
    [DataContract]
    public class User : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "userId")]
        [InCondensed]
        public string UserId { get; set; }

        [DataMember(Name = "userDirectory")]
        [InCondensed]
        public string UserDirectory { get; set; }

        [DataMember(Name = "name")]
        [InCondensed]
        public string Name { get; set; }

        /// <summary>
        /// Roles is a fixed-size array that starts empty, so adding a role means assigning a new
        /// array.
        /// </summary>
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
        [DataMember(Name="tags")]
        public List<Tag> Tags { get; set; }
        /// <summary>
        /// Fills every collection with a new empty instance and every string with "", so no
        /// serialized member starts null.
        /// </summary>
        public User()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            CustomProperties = new List<CustomPropertyValue>();
            ModifiedByUserName = "";
            UserId = "";
            UserDirectory = "";
            Name = "";
            Roles = new string[0];
            Attributes = new List<UserAttribute>();
            Inactive = false;
            RemovedExternally = false;
            Blacklisted = false;
            DeleteProhibited = false;
            Tags = new List<Tag>();
        }

        public override bool Equals(Object obj)
        {
            User objUser = obj as User;
            // Each nested test must pass in turn, with strings matched when both are null or when
            // they are ordinally equal, and the bool flags compared by value. The first mismatch
            // returns false.
            if ((objUser != null) && base.Equals(objUser))
                if ((UserId == null ? objUser.UserId == null : UserId.Equals(objUser.UserId)))
                    if ((UserDirectory == null ? objUser.UserDirectory == null : UserDirectory.Equals(objUser.UserDirectory)))
                        if ((Name == null ? objUser.Name == null : Name.Equals(objUser.Name)))
                            if ((Inactive.Equals(objUser.Inactive)))
                                if ((RemovedExternally.Equals(objUser.RemovedExternally)))
                                    if ((Blacklisted.Equals(objUser.Blacklisted)))
                                        if ((DeleteProhibited.Equals(objUser.DeleteProhibited)))
                                            return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Each term is the field hash times 397 XORed in. A bool hashes to 1 or 0, so a flag
            // set to true adds 397 and one set to false adds 0.
            return base.GetHashCode()
                ^ (UserId != null ? UserId.GetHashCode() : 0) * 397
                ^ (UserDirectory != null ? UserDirectory.GetHashCode() : 0) * 397
                ^ (Name != null ? Name.GetHashCode() : 0) * 397
                ^ Inactive.GetHashCode() * 397
                ^ RemovedExternally.GetHashCode() * 397
                ^ Blacklisted.GetHashCode() * 397
                ^ DeleteProhibited.GetHashCode() * 397
                ;
        }
    }
}
