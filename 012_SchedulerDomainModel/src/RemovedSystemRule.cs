/*
 * Defines a serializable repository entity that records a SeedId and a Version on top of the
 * common id, date and modifier fields. The constructor sets only the common fields, so SeedId
 * starts at default(Guid) and Version at 0. Equals and GetHashCode add SeedId and Version to the
 * base comparison, so the same SeedId at two Versions gives two distinct records.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="RemovedSystemRule",FullName="RemovedSystemRule")]
	public class RemovedSystemRule : AbstractRepositoryObject
	{
	

		/// <summary>
		/// The ID
		/// </summary>
		[InCondensed]
		[DataMember(Name="id")]
		public override Guid ID { get; set; }

		[DataMember(Name="createdDate")]
		public override DateTime CreatedDate { get; set; }

		[DataMember(Name="modifiedDate")]
		public override DateTime ModifiedDate { get; set; }

		[DataMember(Name="modifiedByUserName")]
		public override string ModifiedByUserName { get; set; }

		[DataMember(Name="seedId")]
		public Guid SeedId { get; set; }

		[DataMember(Name="version")]
		public int Version { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public RemovedSystemRule() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as RemovedSystemRule;
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (SeedId.Equals(obj1.SeedId))
				&& (Version.Equals(obj1.Version))
				)
				{
				return true;
			}
			return false;
		}

		/// <summary>
		/// GetHashCode
		/// </summary>
		public override int GetHashCode() {
			unchecked {
				var result = base.GetHashCode();
				result = result ^ (SeedId.GetHashCode() * 397);
				// Version hashes to its own int value, so Version 2 adds 2 * 397 = 794 before the
				// XOR.
				result = result ^ (Version.GetHashCode() * 397);
				return result;
			}
		}
		
	}
}
