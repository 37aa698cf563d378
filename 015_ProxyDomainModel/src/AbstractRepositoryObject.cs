using System;
using Garvovex.Sense.ExtendedFramework.Extensions;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Abstract class to define common properties for the repository objects
    /// One important feature of these objects is that they have an identifier, which most distinguish them from each other
    /// </summary>
    [DataContract]
    public abstract class AbstractRepositoryObject : IAbstractRepositoryObject
    {
        #region IAbstractRepositoryObject Members

        /// <summary>
        /// The synthetic key of the object.
        /// </summary>
        [DataMember(Name = "id")]
        public abstract Guid ID { get; set; }

        /// <summary>
        /// Created date for the object.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public abstract DateTime CreatedDate { get; set; }
        
        /// <summary>
        /// Modified date for the object.
        /// </summary>
        [DataMember(Name = "modifiedDate")]
        public abstract DateTime ModifiedDate { get; set; }
        
        /// <summary>
        /// Name of the last person to modifiy this object.  
        /// </summary>
        [DataMember(Name = "modifiedByUserName")]
        public abstract string ModifiedByUserName { get; set; }

        
        #endregion

        /// <summary>
        /// Path to the proxy schema used for validation of this object type
        /// </summary>
        [DataMember(Name = "schemaPath")]
        public string SchemaPath { get; set; }

        /// <summary>
        /// Check if the <paramref name="other"/> object is equivalent to this object.
        /// Equivalent objects only differ on their ID, they are assumed to be to objects copied to different spaces.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equivalent(IAbstractRepositoryObject other)
        {
            // The lambda compares IDs, so the extension method is given how to tell the identifier
            // apart from the other properties it inspects.
            return ((IAbstractRepositoryObject) this).Equivalent<IAbstractRepositoryObject>(other, (o, o1) => o.ID == o1.ID);
        }

        /// <summary>
        /// Inspects the properties of this object against <paramref name="other"/> and lists the properties that differ between the two.
        /// </summary>
        /// <param name="other">The other object.</param>
        /// <returns></returns>
        public IEnumerable<PropertyInfo> Difference(IAbstractRepositoryObject other)
        {
            // Nested repository objects are keyed by the hash of their ID, so two references to
            // the same item count as equal even when their other properties differ.
            return ((IAbstractRepositoryObject) this).Difference<IAbstractRepositoryObject>(other, item => item is IAbstractRepositoryObject ? ((IAbstractRepositoryObject) item).ID.GetHashCode() : item.GetHashCode());
        }

        /// <summary>
        /// Compares only the members declared here; subclasses call this first and then compare
        /// their own fields.
        /// </summary>
        protected bool Equals(AbstractRepositoryObject other)
        {
            return ID.Equals(other.ID) && CreatedDate.Equals(other.CreatedDate) && ModifiedDate.Equals(other.ModifiedDate) && string.Equals(ModifiedByUserName, other.ModifiedByUserName) && string.Equals(SchemaPath, other.SchemaPath);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so a base-typed reference never equals a subclass
            // instance with the same common fields.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((AbstractRepositoryObject) obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 is expected to overflow; unchecked wraps the value instead of
            // throwing in a checked build.
            unchecked
            {

                var hashCode = ID.GetHashCode();
                hashCode = (hashCode*397) ^ CreatedDate.GetHashCode();
                hashCode = (hashCode*397) ^ ModifiedDate.GetHashCode();
                // A null string hashes as 0, matching string.Equals, which treats two nulls as
                // equal.
                hashCode = (hashCode*397) ^ (ModifiedByUserName != null ? ModifiedByUserName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (SchemaPath != null ? SchemaPath.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
