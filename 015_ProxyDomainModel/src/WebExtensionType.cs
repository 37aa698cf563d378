using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Serializable web extension type record. Its name and description start empty rather than
    /// null.
    /// </summary>
    [DataContract]
    public class WebExtensionType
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
        ///     Gets or sets Description.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        ///     Gets or sets Name.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        ///     Noargs constructor.
        /// </summary>
        public WebExtensionType()
        {
            
            // ID starts as the empty Guid until one is assigned.
            ID = new Guid();
            // The SQL minimum date keeps the default within the storage date range.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            
            Description = "";
            Name = "";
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
            // A null argument or a non-WebExtensionType argument makes Equals return false.
            WebExtensionType other = obj as WebExtensionType;

            // Description and Name must match ordinally. Two nulls count as equal, but null and ""
            // do not.
            return (other != null)
                         && base.Equals(other)
                         && (Description == null ? other.Description == null : Description.Equals(other.Description))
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
            // A null field contributes 0, which is consistent with Equals. The multiplication
            // wraps on overflow in unchecked code.
            return base.GetHashCode()
                 ^ (Description != null ? Description.GetHashCode() : 0) * 397
                 ^ (Name != null ? Name.GetHashCode() : 0) * 397;
        }
    }
}
