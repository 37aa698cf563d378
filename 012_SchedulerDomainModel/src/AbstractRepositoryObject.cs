/*
 * Holds the shared identity and audit fields of repository-backed model objects and defines value
 * equality over them. Each subclass overrides the four abstract properties, then extends this
 * Equals and GetHashCode with its own fields.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model
{
    #region Common helper objects

    [DataContract]
    public abstract class AbstractRepositoryObject : IModelObject
    {
        [DataMember(Name = "id")]
        public abstract Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public abstract DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public abstract DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public abstract string ModifiedByUserName { get; set; }

        /// <summary>
        /// No constructor here sets it, so it stays null until assigned; Equals uses == and
        /// GetHashCode maps null to 0, so two unset paths still match.
        /// </summary>
        [DataMember(Name = "schemaPath")]
        public string SchemaPath { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as AbstractRepositoryObject;
            if (other == null) return false;
            return ID.Equals(other.ID) &&
                   CreatedDate.Equals(other.CreatedDate) &&
                   ModifiedDate.Equals(other.ModifiedDate) &&
                   ModifiedByUserName == other.ModifiedByUserName &&
                   SchemaPath == other.SchemaPath;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each member's hash is multiplied by 397 and XORed in; unchecked lets the
                // products wrap instead of throwing, and null strings add 0.
                return (ID.GetHashCode()*397) ^ (CreatedDate.GetHashCode()*397) ^
                       (ModifiedDate.GetHashCode()*397) ^ (ModifiedByUserName != null ? ModifiedByUserName.GetHashCode() : 0)*397 ^
                       (SchemaPath != null ? SchemaPath.GetHashCode() : 0)*397;
            }
        }
    }        
    #endregion
}
