/*
 * Names a kind of web extension with a Name and a Description, both marked InCondensed and
 * DataMember. Both strings start empty, and Equals and GetHashCode add just those two values to
 * the base object's check.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;


namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "WebExtensionType", FullName = "WebExtensionType")]
    public class WebExtensionType : AbstractRepositoryObject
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

        [InCondensed]
        [DataMember(Name = "description")]
        public string Description { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Starting both strings at "" means a new type's Equals never reaches the null branches
        /// unless a caller later assigns null.
        /// </summary>
        public WebExtensionType():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.Description = "";
            this.Name = "";
        }

        /// <summary>
        /// Objects that are not a WebExtensionType compare unequal; otherwise base.Equals,
        /// Description and Name must all agree.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as WebExtensionType;
            return p != null && ((base.Equals((object)p)) && 
				((Description == null)? (p.Description == null) : Description.Equals(p.Description))&&
				((Name == null)? (p.Name == null) : Name.Equals(p.Name)));
        }

        /// <summary>
        /// The Description and Name hashes are each multiplied by 397 before the XOR with the base
        /// hash, and a null string adds 0.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                        (Description != null ? Description.GetHashCode() : 0)  * 397 ^
 						(Name != null ? Name.GetHashCode() : 0)  * 397;
        }
    }
}
