using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// These members mirror the data members on implementing classes, and the DataMember names here
    /// repeat the ones those classes use.
    /// </summary>
    public interface IAbstractRepositoryObject
    {
        /// <summary>
        /// ID.
        /// </summary>
        [DataMember(Name = "id")]
        Guid ID { get; set; }

        /// <summary>
        /// Creation date.
        /// </summary>
        [DataMember(Name = "createdDate")]
        DateTime CreatedDate { get; set; }

        /// <summary>
        /// Date modified.
        /// </summary>
        [DataMember(Name = "modifiedDate")]
        DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Username of user who modified the object.
        /// </summary>
        [DataMember(Name = "modifiedByUserName")]
        string ModifiedByUserName { get; set; }

        /// <summary>
        /// Schema path.
        /// </summary>
        [DataMember(Name = "schemaPath")]
        string SchemaPath { get; set; }

        /// <summary>
        /// Equivalent compares this object with another repository object. The implementing class
        /// defines what counts as equivalent.
        /// </summary>
        bool Equivalent(IAbstractRepositoryObject other);

        /// <summary>
        /// Difference yields the PropertyInfo of each property that differs from the other object,
        /// so callers can name the changed members.
        /// </summary>
        IEnumerable<PropertyInfo> Difference(IAbstractRepositoryObject other);
    }
}
