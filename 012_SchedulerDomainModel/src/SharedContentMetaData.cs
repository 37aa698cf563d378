/*
 * Stores one key/value pair of strings for shared content, as a serializable repository object.
 * Both strings start empty. Equality and hashing combine the base comparison with the key and the
 * value, so two entries match only when both strings match.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="MetaData",FullName="SharedContent.MetaData")]
	public class SharedContentMetaData: AbstractRepositoryObject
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
		[InCondensed]
		[DataMember(Name="key")]
		public System.String Key { get; set; }
		[InCondensed]
		[DataMember(Name="value")]
		public System.String Value { get; set; }

		/// <summary>
		/// Key and Value start as empty strings, so two new entries compare equal whenever their
		/// base comparison also matches.
		/// </summary>
		public SharedContentMetaData():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.Key = "";
			this.Value = "";
		}
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.SharedContentMetaData;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			// Keys are compared ordinally and case-sensitively, and nothing here prevents two
			// entries in the same list from sharing a key.
			if(!Object.Equals(Key, other.Key)) return false;
			if(!Object.Equals(Value, other.Value)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Key and Value are hashed separately, each multiplied by 397, and a null value
			// contributes 0, in line with Object.Equals in Equals.
			hashCode = hashCode ^ (Key == null ? 0 : Key.GetHashCode())*397;
			hashCode = hashCode ^ (Value == null ? 0 : Value.GetHashCode())*397;

			return hashCode;
		}
	}
}
