/*
 * Describes a widget as a data contract. It holds descriptive strings, a Released flag, an assets
 * array, tags and custom properties, plus references to an owner, a WebExtensionLibrary and a
 * WebExtensionType. The constructor gives every string "", every collection an empty instance and
 * Released false, while Owner, Library and ExtensionType stay null. Equals and GetHashCode combine
 * the base object with the same ten strings and the Released flag. The owner, library, extension
 * type, assets, tags and custom properties are left out of both, so a widget moved to another
 * library still equals its former self.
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
    [Resource(Name = "Widget", FullName = "Widget")]
    public class Widget : AbstractRepositoryObject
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

        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        /// Assets is an array rather than a list and is never compared or hashed. The constructor's
        /// empty array keeps it non-null for callers that enumerate it.
        /// </summary>
        [DataMember(Name = "assets")]
        public string[] Assets { get; set; }

        [InCondensed]
        [DataMember(Name = "description")]
        public string Description { get; set; }

        [InCondensed]
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "author")]
        public string Author { get; set; }

        /// <summary>
        /// Library and ExtensionType hold whole WebExtensionLibrary and WebExtensionType objects.
        /// Neither takes part in Widget's Equals, so their own equality rules do not apply here.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "library")]
        public WebExtensionLibrary Library { get; set; }

        [DataMember(Name = "contact")]
        public string Contact { get; set; }

        [DataMember(Name = "contributors")]
        public string Contributors { get; set; }

        [InCondensed]
        [DataMember(Name = "extensionType")]
        public WebExtensionType ExtensionType { get; set; }

        [DataMember(Name = "predecessor")]
        public string Predecessor { get; set; }

        [InCondensed]
        [DataMember(Name = "externalId")]
        public string ExternalId { get; set; }

        [InCondensed]
        [DataMember(Name = "image")]
        public string Image { get; set; }

        [InCondensed]
        [DataMember(Name = "released")]
        public bool Released { get; set; }

        [DataMember(Name = "metaData")]
        public string MetaData { get; set; }

        /// <summary>
        /// Owner, Library and ExtensionType are left null, so code that reads Library.Name or
        /// ExtensionType.Name on a new widget must check for null first.
        /// </summary>
        public Widget():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.CustomProperties = new List<CustomPropertyValue>();
            this.Name = "";
            this.Tags = new List<Tag>();
            this.Assets = new string[0];
            this.Description = "";
            this.Version = "";
            this.Author = "";
            this.Contact = "";
            this.Contributors = "";
            this.Predecessor = "";
            this.ExternalId = "";
            this.Image = "";
            this.Released = false;
            this.MetaData = "";
        }

        /// <summary>
        /// First rejects null, non-widget objects and a failed base.Equals. It then stops at the
        /// first member that differs. Each string follows the null-matches-only-null rule, and
        /// Released is compared as a plain bool.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as Widget;
            return p != null && ((base.Equals((object)p)) && 
				((Name == null)? (p.Name == null) : Name.Equals(p.Name))&&
				((Description == null)? (p.Description == null) : Description.Equals(p.Description))&&
				((Version == null)? (p.Version == null) : Version.Equals(p.Version))&&
				((Author == null)? (p.Author == null) : Author.Equals(p.Author))&&
				((Contact == null)? (p.Contact == null) : Contact.Equals(p.Contact))&&
				((Contributors == null)? (p.Contributors == null) : Contributors.Equals(p.Contributors))&&
				((Predecessor == null)? (p.Predecessor == null) : Predecessor.Equals(p.Predecessor))&&
				((ExternalId == null)? (p.ExternalId == null) : ExternalId.Equals(p.ExternalId))&&
				((Image == null)? (p.Image == null) : Image.Equals(p.Image))&&
				Released.Equals(p.Released)&&
				((MetaData == null)? (p.MetaData == null) : MetaData.Equals(p.MetaData)));
        }

        /// <summary>
        /// Every hashed member is multiplied by 397 on its own before the XOR, since * binds
        /// tighter than ^. Released adds 397 when true and 0 when false, and each null string adds
        /// 0. The member set mirrors Equals, which keeps equal widgets hashing alike as long as the
        /// base pair agrees.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                        (Name != null ? Name.GetHashCode() : 0)  * 397 ^
 						(Description != null ? Description.GetHashCode() : 0)  * 397 ^
 						(Version != null ? Version.GetHashCode() : 0)  * 397 ^
 						(Author != null ? Author.GetHashCode() : 0)  * 397 ^
 						(Contact != null ? Contact.GetHashCode() : 0)  * 397 ^
 						(Contributors != null ? Contributors.GetHashCode() : 0)  * 397 ^
 						(Predecessor != null ? Predecessor.GetHashCode() : 0)  * 397 ^
 						(ExternalId != null ? ExternalId.GetHashCode() : 0)  * 397 ^
 						(Image != null ? Image.GetHashCode() : 0)  * 397 ^
 						Released.GetHashCode()  * 397 ^
 						(MetaData != null ? MetaData.GetHashCode() : 0)  * 397;
        }
    }
}
