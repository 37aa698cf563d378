/*
 * Defines a serializable repository entity for a lock record that names a Hostname, a LockType and
 * a Duration. The constructor sets Hostname to empty and Duration to 10, and leaves LockType at
 * its enum default. Equals and GetHashCode compare the base fields plus these three.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="Lock",FullName="Lock")]
	public class Lock : AbstractRepositoryObject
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

		[InCondensed]
		[DataMember(Name="hostname")]
		public string Hostname { get; set; }

		[InCondensed]
		[DataMember(Name="lockType")]
		public LockTypeEnum LockType { get; set; }

		[InCondensed]
		[DataMember(Name="duration")]
		public int Duration { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public Lock() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			Hostname = "";
			// Duration starts at 10, so a new Lock is not equal to one whose Duration was left at
			// 0.
			Duration = 10;
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as Lock;
			// Hostname is compared ordinally and case-sensitively, so host names that differ only
			// in letter case give unequal locks.
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (Hostname != null ? Hostname.Equals(obj1.Hostname) : obj1.Hostname == null)
				&& (LockType.Equals(obj1.LockType))
				&& (Duration.Equals(obj1.Duration))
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
				result = result ^ ((Hostname != null ? Hostname.GetHashCode() : 0) * 397);
				result = result ^ (LockType.GetHashCode() * 397);
				// int.GetHashCode returns the value itself, so the default Duration adds 10 * 397
				// = 3970 before the XOR.
				result = result ^ (Duration.GetHashCode() * 397);
				return result;
			}
		}
		
	}
}
