/*
 * Records the reported state of one service type on a server node at a point in time, as a
 * serializable repository object. Equality and hashing extend the base comparison with
 * ServiceType, ServiceState and Timestamp. The node configuration reference is left out, so two
 * records are told apart by what was reported and when, not by which configuration object they
 * hold.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="ServiceStatus",FullName="ServiceStatus")]
	public class ServiceStatus: AbstractRepositoryObject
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
		[DataMember(Name="serviceType")]
		public Scheduler.Domain.Model.ServiceTypeEnum ServiceType { get; set; }
		[DataMember(Name="serviceState")]
		public Scheduler.Domain.Model.ServiceStateEnum ServiceState { get; set; }
		[DataMember(Name="timestamp")]
		public System.DateTime Timestamp { get; set; }

		/// <summary>
		/// ServerNodeConfiguration stays null and both enums start at their zero values. Timestamp
		/// gets the same minimum-date constant as the audit dates.
		/// </summary>
		public ServiceStatus():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.Timestamp = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
		}
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServiceStatus;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			if(!ServiceType.Equals(other.ServiceType)) return false;
			if(!ServiceState.Equals(other.ServiceState)) return false;
			// DateTime.Equals compares ticks only, so two timestamps with the same ticks but a
			// different Kind still compare equal.
			if(!Timestamp.Equals(other.Timestamp)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// The three fields are folded in the same order that Equals checks them, and each is
			// multiplied by 397 before the XOR.
			hashCode = hashCode ^ (ServiceType.GetHashCode())*397;
			hashCode = hashCode ^ (ServiceState.GetHashCode())*397;
			hashCode = hashCode ^ (Timestamp.GetHashCode())*397;

			return hashCode;
		}
	}
}
