using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Serializable web extension library record. Its lists and strings start non-null.
    /// </summary>
    [DataContract]
    public class WebExtensionLibrary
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
        ///     Gets or sets Description.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        ///     Gets or sets Tags.
        /// </summary>
        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        ///     Gets or sets Image.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "image")]
        public string Image { get; set; }

        /// <summary>
        ///     Noargs constructor.
        /// </summary>
        public WebExtensionLibrary()
        {
            
            // ID starts as the empty Guid until one is assigned.
            ID = new Guid();
            // The SQL minimum date keeps the default within the storage date range.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            
            // Both lists are created here, so callers can add to them without a null check.
            CustomProperties = new List<CustomPropertyValue>();
            Name = "";
            Description = "";
            Tags = new List<Tag>();
            // Image starts as "" rather than null, so Equals and GetHashCode see a value.
            Image = "";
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
            // A null argument or an argument of another type makes Equals return false.
            WebExtensionLibrary other = obj as WebExtensionLibrary;

            // Name, Description and Image must match ordinally, with null equal only to null.
            return (other != null)
                         && base.Equals(other)
                         && (Name == null ? other.Name == null : Name.Equals(other.Name))
                         && (Description == null ? other.Description == null : Description.Equals(other.Description))
                         && (Image == null ? other.Image == null : Image.Equals(other.Image));
        }

        /// <summary>
        ///     Hash code.
        /// </summary>
        /// <returns>
        ///     Hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // A null string contributes 0, which matches the null handling in Equals.
            return base.GetHashCode()
                 ^ (Name != null ? Name.GetHashCode() : 0) * 397
                 ^ (Description != null ? Description.GetHashCode() : 0) * 397
                 ^ (Image != null ? Image.GetHashCode() : 0) * 397;
        }
    }
}
