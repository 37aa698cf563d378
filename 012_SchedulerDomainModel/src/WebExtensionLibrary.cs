/*
 * Describes a web extension library as a data contract with an owner, custom properties, tags, and
 * a name, description and image. The constructor gives the lists fresh empty instances and the
 * strings "", but leaves Owner null. Equals and GetHashCode use only the base object plus Name,
 * Description and Image, so owner, tags and custom properties never affect equality.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;


namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "WebExtensionLibrary", FullName = "WebExtensionLibrary")]
    public class WebExtensionLibrary : AbstractRepositoryObject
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        /// <summary>
        /// Owner is not set by the constructor and is not part of Equals or GetHashCode, so
        /// changing it leaves both results unchanged.
        /// </summary>
        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        [InCondensed]
        [DataMember(Name = "image")]
        public string Image { get; set; }

        /// <summary>
        /// Each instance gets fresh lists, so tags or custom properties added to one library are
        /// not shared with another built by this constructor.
        /// </summary>
        public WebExtensionLibrary():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.CustomProperties = new List<CustomPropertyValue>();
            this.Name = "";
            this.Description = "";
            this.Tags = new List<Tag>();
            this.Image = "";
        }

        /// <summary>
        /// Rejects null and non-library objects. It then needs base.Equals to pass and Name,
        /// Description and Image to match, with null strings equal only to null.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as WebExtensionLibrary;
            return p != null && ((base.Equals((object)p)) && 
				((Name == null)? (p.Name == null) : Name.Equals(p.Name))&&
				((Description == null)? (p.Description == null) : Description.Equals(p.Description))&&
				((Image == null)? (p.Image == null) : Image.Equals(p.Image)));
        }

        /// <summary>
        /// Name, Description and Image each add their hash times 397, or 0 when null, XORed onto
        /// the base hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                        (Name != null ? Name.GetHashCode() : 0)  * 397 ^
 						(Description != null ? Description.GetHashCode() : 0)  * 397 ^
 						(Image != null ? Image.GetHashCode() : 0)  * 397;
        }
    }
}
