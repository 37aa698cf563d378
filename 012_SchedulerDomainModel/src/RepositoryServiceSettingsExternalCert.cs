/*
 * Records the external certificate of a repository service's settings by Name and ThumbPrint,
 * nested under RepositoryService.Settings. Both strings start empty, and equality and hashing add
 * just these two to the base object's own check.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;


namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "ExternalCert", FullName = "RepositoryService.Settings.ExternalCert")]
    public class RepositoryServiceSettingsExternalCert : AbstractRepositoryObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "thumbPrint")]
        public string ThumbPrint { get; set; }

        /// <summary>
        /// Name and ThumbPrint start as "", so a new instance takes the non-null branch of Equals
        /// and hashes each string rather than falling back to 0.
        /// </summary>
        public RepositoryServiceSettingsExternalCert():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.Name = "";
            this.ThumbPrint = "";
        }

        /// <summary>
        /// Strings are compared with string.Equals, which is ordinal and case-sensitive.
        /// Thumbprints that differ only in letter case are therefore treated as different.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as RepositoryServiceSettingsExternalCert;
            return p != null && ((base.Equals((object)p))&& 
				((Name == null)? (p.Name == null) : Name.Equals(p.Name))&&
				((ThumbPrint == null)? (p.ThumbPrint == null) : ThumbPrint.Equals(p.ThumbPrint)));
        }

        /// <summary>
        /// A null Name or ThumbPrint contributes 0; otherwise the string's hash times 397 is XORed
        /// onto the base hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                        (Name != null ? Name.GetHashCode() : 0)  * 397 ^
 						(ThumbPrint != null ? ThumbPrint.GetHashCode() : 0)  * 397;
        }
    }
}
