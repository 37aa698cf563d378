/*
 * Defines a serializable tag that carries only a name besides the standard repository fields. The
 * constructor sets Name to empty. Equals and GetHashCode add Name to the base class comparison and
 * hash, treat two null names as equal and compare names case-sensitively.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name = "Tag", FullName = "Tag")]
	public class Tag : AbstractRepositoryObject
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
		[DataMember(Name = "name")]
		public string Name { get; set; }

		public Tag()
		{
			this.ID = new Guid();
			this.CreatedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.Name = "";
		}

		public override bool Equals(object obj)
		{
			var other = obj as Tag;

			return other != null &&
							base.Equals(other) &&
							(Name == null ? other.Name == null : Name.Equals(other.Name));
		}

		/// <summary>
		/// Name's hash times 397 is XORed into the base hash, and a null Name contributes 0.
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
