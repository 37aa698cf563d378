using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Serializable content stream record. Its list fields start empty rather than null.
    /// </summary>
    [DataContract]
    public class Stream
        : AbstractRepositoryObject
        , IProxyModelObject
    {
        /// <summary>
        ///     Gets or sets ID.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        /// <summary>
        ///     Gets or sets CreatedDate.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        /// <summary>
        ///     Gets or sets ModifiedDate.
        /// </summary>
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        /// <summary>
        ///     Gets or sets ModifiedByUserName.
        /// </summary>
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        /// <summary>
        ///     Gets or sets CustomProperties.
        /// </summary>
        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        /// <summary>
        ///     Gets or sets Owner.
        /// </summary>
        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        /// <summary>
        ///     Gets or sets Name.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets Tags.
        /// </summary>
        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        ///     Noargs constructor.
        /// </summary>
        public Stream()
        {
            
            // The empty Guid marks a stream that has no identity assigned yet.
            ID = new Guid();
            // The SQL minimum date keeps the default within the storage date range.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            
            // The lists are created here, so callers can add to them without a null check.
            CustomProperties = new List<CustomPropertyValue>();
            Name = "";
            Tags = new List<Tag>();
        }

        /// <summary>
        ///     Comparison.
        /// </summary>
        /// <param name="obj">
        ///     Object to compare
        /// </param>
        /// <returns>
        ///     Whether the objects are equal
        /// </returns>
        public override Boolean Equals(Object obj)
        {
            // A null argument or a non-Stream argument makes Equals return false.
            Stream other = obj as Stream;

            // Beyond the base comparison, only Name is compared. Two nulls are equal, and null
            // differs from "".
            return (other != null)
                         && base.Equals(other)
                         && (Name == null ? other.Name == null : Name.Equals(other.Name));
        }

        /// <summary>
        ///     Hash code.
        /// </summary>
        /// <returns>
        ///     Hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // Name hashes to 0 when it is null, which matches the null handling in Equals.
            return base.GetHashCode()
                 ^ (Name != null ? Name.GetHashCode() : 0) * 397;
        }
    }
}
