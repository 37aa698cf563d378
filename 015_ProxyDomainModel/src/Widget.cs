/*
 * Describes a web extension held in a library: identity and audit fields, owner, tags, an asset
 * list, descriptive strings, the containing WebExtensionLibrary, an extension type and a released
 * flag. The constructor sets every string to empty and every collection to empty, leaving Owner,
 * Library and ExtensionType at their type defaults. Equality needs the Equals(dc) check plus
 * matching values of eleven scalar members, and the hash combines the same eleven with the base
 * hash. Owner, library, extension type, tags, assets and custom properties are outside both.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.ExtendedFramework;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
	/// <summary>
	/// Web extension stored in a library.
	/// </summary>
	[DataContract]
	public class Widget : AbstractRepositoryObject, IProxyModelObject
	{
		[InCondensed]
		[DataMember(Name="id")]
		public override Guid ID { get; set; }

		[DataMember(Name="createdDate")]
		public override DateTime CreatedDate { get; set; }

		[DataMember(Name="modifiedDate")]
		public override DateTime ModifiedDate { get; set; }

		[DataMember(Name="modifiedByUserName")]
		public override string ModifiedByUserName { get; set; }

		[DataMember(Name="customProperties")]
		public List<CustomPropertyValue> CustomProperties { get; set; }

		[DataMember(Name="owner")]
		public User Owner { get; set; }

		[InCondensed]
		[DataMember(Name="name")]
		public string Name { get; set; }

		[DataMember(Name="tags")]
		public List<Tag> Tags { get; set; }

		[DataMember(Name="assets")]
		public string[] Assets { get; set; }

		[InCondensed]
		[DataMember(Name="description")]
		public string Description { get; set; }

		[InCondensed]
		[DataMember(Name="version")]
		public string Version { get; set; }

		[DataMember(Name="author")]
		public string Author { get; set; }

		[InCondensed]
		[DataMember(Name="library")]
		public WebExtensionLibrary Library { get; set; }

		[DataMember(Name="contact")]
		public string Contact { get; set; }

		[DataMember(Name="contributors")]
		public string Contributors { get; set; }

		[InCondensed]
		[DataMember(Name="extensionType")]
		public WebExtensionType ExtensionType { get; set; }

		[DataMember(Name="predecessor")]
		public string Predecessor { get; set; }

		[InCondensed]
		[DataMember(Name="externalId")]
		public string ExternalId { get; set; }

		[InCondensed]
		[DataMember(Name="image")]
		public string Image { get; set; }

		[InCondensed]
		[DataMember(Name="released")]
		public bool Released { get; set; }

		[DataMember(Name="metaData")]
		public string MetaData { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public Widget()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			CustomProperties = new List<CustomPropertyValue>();
			Name = "";
			Tags = new List<Tag>();
			// Assets starts as a zero-length array, so it can be enumerated without a null check
			// until something assigns null.
			Assets = new string[0];
			Description = "";
			Version = "";
			Author = "";
			Contact = "";
			Contributors = "";
			Predecessor = "";
			ExternalId = "";
			Image = "";
			Released = false;
			MetaData = "";
		}

		public override bool Equals(object obj)
		{
		    Widget dc = obj as Widget;
		    // The cast rejects null and non-Widget arguments before any field is read.
		    if (dc != null && Equals(dc))
		    {
		        // A null string equals only null; otherwise strings match ordinally, so Name
		        // values that differ only in letter case are unequal.
		        if (Name == null ? dc.Name == null : Name.Equals(dc.Name))
		        {
		            if (Description == null ? dc.Description == null : Description.Equals(dc.Description))
		            {
		                if (Version == null ? dc.Version == null : Version.Equals(dc.Version))
		                {
		                    if (Author == null ? dc.Author == null : Author.Equals(dc.Author))
		                    {
		                        if (Contact == null ? dc.Contact == null : Contact.Equals(dc.Contact))
		                        {
		                            if (Contributors == null ? dc.Contributors == null : Contributors.Equals(dc.Contributors))
		                            {
		                                if (Predecessor == null ? dc.Predecessor == null : Predecessor.Equals(dc.Predecessor))
		                                {
		                                    if (ExternalId == null ? dc.ExternalId == null : ExternalId.Equals(dc.ExternalId))
		                                    {
		                                        if (Image == null ? dc.Image == null : Image.Equals(dc.Image))
		                                        {
		                                            // Released is the only non-string member compared,
		                                            // and bool.Equals matches true with true and false
		                                            // with false.
		                                            if (Released.Equals(dc.Released))
		                                            {
		                                                // MetaData is the last test, so reaching its true
		                                                // branch means all eleven members matched.
		                                                if (MetaData == null ? dc.MetaData == null : MetaData.Equals(dc.MetaData))
		                                                    return true;
		                                            }
		                                        }
		                                    }
		                                }
		                            }
		                        }
		                    }
		                }
		            }
		        }
		    }
		    return false;
		}

	    public override int GetHashCode()
	    {
	        // Null strings contribute 0, in line with the null rule in Equals. Released
	        // contributes 397 when true and 0 when false, since true hashes to 1. Every hashed
	        // member is also compared in Equals, which keeps equal widgets on equal hashes when
	        // the base hash is consistent with the base check. Keep the two lists in step when
	        // adding a member.
	        return base.GetHashCode() ^ (Name != null ? Name.GetHashCode() : 0)*397 ^ (Description != null ? Description.GetHashCode() : 0)*397 ^ (Version != null ? Version.GetHashCode() : 0)*397 ^ (Author != null ? Author.GetHashCode() : 0)*397 ^ (Contact != null ? Contact.GetHashCode() : 0)*397 ^ (Contributors != null ? Contributors.GetHashCode() : 0)*397 ^ (Predecessor != null ? Predecessor.GetHashCode() : 0)*397 ^ (ExternalId != null ? ExternalId.GetHashCode() : 0)*397 ^ (Image != null ? Image.GetHashCode() : 0)*397 ^ Released.GetHashCode()*397 ^ (MetaData != null ? MetaData.GetHashCode() : 0)*397;
	    }
	}
}
