/*
 * Defines a serializable repository object that pairs a server node's configuration with a
 * timestamp. The constructor seeds the audit dates, the user name and Timestamp, so a fresh
 * instance never holds null strings. Equals and GetHashCode both extend the base comparison with
 * Timestamp alone, which keeps the two methods consistent with each other.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="ServerNodeHeartbeat",FullName="ServerNodeHeartbeat")]
	public class ServerNodeHeartbeat: AbstractRepositoryObject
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
		[DataMember(Name="serverNodeConfiguration")]
		public Scheduler.Domain.Model.ServerNodeConfiguration ServerNodeConfiguration { get; set; }
		[DataMember(Name="timestamp")]
		public System.DateTime Timestamp { get; set; }

		/// <summary>
		/// ServerNodeConfiguration is not assigned here, so it stays null until a caller sets it.
		/// </summary>
		public ServerNodeHeartbeat():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.Timestamp = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
		}
		/// <summary>
		/// The as cast makes null or any other type return false. ServerNodeConfiguration is not
		/// compared, so heartbeats that match on base data and Timestamp count as equal whichever
		/// configuration they reference.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServerNodeHeartbeat;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			if(!Timestamp.Equals(other.Timestamp)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Multiplication binds tighter than XOR, so the timestamp hash is multiplied by 397
			// before it is folded into the base hash.
			hashCode = hashCode ^ (Timestamp.GetHashCode())*397;

			return hashCode;
		}
	}
}
