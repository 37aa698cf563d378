/*
 * Defines a named, serializable grouping with an owner, tags and custom properties. The
 * constructor gives the name and both lists non-null empty values, while Owner stays null.
 * Equality and hashing add only Name to the base class result, so the owner, tags and custom
 * properties never decide whether two instances are equal.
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
	[Resource(Name = "Stream", FullName = "Stream")]
	public class Stream : AbstractRepositoryObject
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

		public Stream()
		{
			this.ID = new Guid();
			this.CreatedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.CustomProperties = new List<CustomPropertyValue>();
			this.Name = "";
			this.Tags = new List<Tag>();
		}

		/// <summary>
		/// Name is compared ordinally and case-sensitively, and two null names count as equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as Stream;

			return other != null &&
							base.Equals(other) &&
							(Name == null ? other.Name == null : Name.Equals(other.Name));
		}

		/// <summary>
		/// Only Name feeds the hash, which keeps it in step with Equals. A null Name contributes 0.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				var result = base.GetHashCode();
				result = result ^ (Name != null ? Name.GetHashCode() : 0) * 397;

				return result;
			}
		}
	}
}
