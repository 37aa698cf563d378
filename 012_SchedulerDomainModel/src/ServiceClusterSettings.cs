/*
 * Groups a cluster's settings: a persistence mode, two flags, and three nested objects for
 * database credentials, shared persistence properties and encryption. The constructor builds each
 * nested object, so the whole graph is populated from the start. Equality and hashing cover only
 * the base data, PersistenceMode and the two flags. Changes inside the nested objects therefore
 * leave two settings objects equal and leave their hash unchanged.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="Settings",FullName="ServiceCluster.Settings")]
	public class ServiceClusterSettings: AbstractRepositoryObject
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
		[DataMember(Name="persistenceMode")]
		public Scheduler.Domain.Model.PersistenceModeEnum PersistenceMode { get; set; }
		[DataMember(Name="databaseCredentials")]
		public Scheduler.Domain.Model.ServiceClusterSettingsDbCredentials DatabaseCredentials { get; set; }
		[DataMember(Name="sharedPersistenceProperties")]
		public Scheduler.Domain.Model.ServiceClusterSettingsSharedPersistenceProperties SharedPersistenceProperties { get; set; }
		[DataMember(Name="dataCollection")]
		public System.Boolean DataCollection { get; set; }
		[DataMember(Name="encryption")]
		public Scheduler.Domain.Model.ServiceClusterSettingsEncryption Encryption { get; set; }
		[DataMember(Name="tasksImpersonation")]
		public System.Boolean TasksImpersonation { get; set; }

		/// <summary>
		/// PersistenceMode, DataCollection and TasksImpersonation are left at their defaults: the
		/// enum's zero value and false.
		/// </summary>
		public ServiceClusterSettings():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			// Each nested object gets its own instance, so two settings objects share children
			// only if a caller assigns the same instance to both.
			this.DatabaseCredentials = new Scheduler.Domain.Model.ServiceClusterSettingsDbCredentials();
			this.SharedPersistenceProperties = new Scheduler.Domain.Model.ServiceClusterSettingsSharedPersistenceProperties();
			this.Encryption = new Scheduler.Domain.Model.ServiceClusterSettingsEncryption();
		}
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServiceClusterSettings;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			// The checks run in declaration order and stop at the first mismatch.
			if(!PersistenceMode.Equals(other.PersistenceMode)) return false;
			if(!DataCollection.Equals(other.DataCollection)) return false;
			if(!TasksImpersonation.Equals(other.TasksImpersonation)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			hashCode = hashCode ^ (PersistenceMode.GetHashCode())*397;
			// A bool hashes to 1 for true and 0 for false, so each flag XORs in 397 when it is
			// true and leaves the value unchanged when it is false.
			hashCode = hashCode ^ (DataCollection.GetHashCode())*397;
			hashCode = hashCode ^ (TasksImpersonation.GetHashCode())*397;

			return hashCode;
		}
	}
}
