/*
 * Describes a shared content item as a serializable repository object. It holds descriptive
 * strings, an owner, a file-extension white list, and lists of custom property values, tags,
 * static content references and key/value metadata. The constructor gives every string an empty
 * value and every list an empty instance, so callers can add items without a null check. Equality
 * and hashing use the base comparison plus Name, Type, Description and Uri only. The lists, the
 * owner and the white list are serialized with the item but do not affect whether two items
 * compare equal.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="SharedContent",FullName="SharedContent")]
	public class SharedContent: AbstractRepositoryObject
	{
		[InCondensed]
		[DataMember(Name="id")]
		public override System.Guid ID { get; set; }
		[DataMember(Name="createdDate")]
		public override System.DateTime CreatedDate { get; set; }
		[DataMember(Name="modifiedDate")]
		public override System.DateTime ModifiedDate { get; set; }
		[DataMember(Name="modifiedByUserName")]
		public override System.String ModifiedByUserName { get; set; }
		[DataMember(Name="customProperties")]
		public System.Collections.Generic.List<Scheduler.Domain.Model.CustomPropertyValue> CustomProperties { get; set; }
		/// <summary>
		/// The constructor sets neither Owner nor WhiteList, so both are null on a new instance
		/// until a caller assigns them.
		/// </summary>
		[DataMember(Name="owner")]
		public Scheduler.Domain.Model.User Owner { get; set; }
		[InCondensed]
		[DataMember(Name="name")]
		public System.String Name { get; set; }
		[InCondensed]
		[DataMember(Name="type")]
		public System.String Type { get; set; }
		[InCondensed]
		[DataMember(Name="description")]
		public System.String Description { get; set; }
		[InCondensed]
		[DataMember(Name="uri")]
		public System.String Uri { get; set; }
		[DataMember(Name="tags")]
		public System.Collections.Generic.List<Scheduler.Domain.Model.Tag> Tags { get; set; }
		[DataMember(Name="whiteList")]
		public Scheduler.Domain.Model.FileExtensionWhiteList WhiteList { get; set; }
		[DataMember(Name="references")]
		public System.Collections.Generic.List<Scheduler.Domain.Model.StaticContentReference> References { get; set; }
		[InCondensed]
		[DataMember(Name="metaData")]
		public System.Collections.Generic.List<Scheduler.Domain.Model.SharedContentMetaData> MetaData { get; set; }

		/// <summary>
		/// Each list is a new instance for each object, so adding a tag to one item never changes
		/// another item built by this constructor.
		/// </summary>
		public SharedContent():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.CustomProperties = new System.Collections.Generic.List<Scheduler.Domain.Model.CustomPropertyValue>();
			this.Name = "";
			this.Type = "";
			this.Description = "";
			this.Uri = "";
			this.Tags = new System.Collections.Generic.List<Scheduler.Domain.Model.Tag>();
			this.References = new System.Collections.Generic.List<Scheduler.Domain.Model.StaticContentReference>();
			this.MetaData = new System.Collections.Generic.List<Scheduler.Domain.Model.SharedContentMetaData>();
		}
		/// <summary>
		/// Two items with the same four strings but different tags, metadata, references or owner
		/// compare equal, because only those strings are checked after the base comparison.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.SharedContent;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			if(!Object.Equals(Name, other.Name)) return false;
			if(!Object.Equals(Type, other.Type)) return false;
			if(!Object.Equals(Description, other.Description)) return false;
			if(!Object.Equals(Uri, other.Uri)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// The hash inputs mirror Equals: each of the four strings adds its hash times 397, or
			// 0 when it is null, so equal items share a hash.
			hashCode = hashCode ^ (Name == null ? 0 : Name.GetHashCode())*397;
			hashCode = hashCode ^ (Type == null ? 0 : Type.GetHashCode())*397;
			hashCode = hashCode ^ (Description == null ? 0 : Description.GetHashCode())*397;
			hashCode = hashCode ^ (Uri == null ? 0 : Uri.GetHashCode())*397;

			return hashCode;
		}
	}
}
