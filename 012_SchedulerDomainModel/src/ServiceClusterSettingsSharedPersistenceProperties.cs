/*
 * Stores a cluster's shared persistence locations and connection values as a serializable
 * repository object nested under the cluster settings. These are several folder paths, a database
 * host, two ports and a failover timeout. The constructor fills every string with an empty value,
 * sets the timeout to 10 and leaves both ports at 0. Equals and GetHashCode go through the same
 * ten fields in the same order on top of the base comparison. Every stored value therefore decides
 * equality and feeds the hash.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="SharedPersistenceProperties",FullName="ServiceCluster.Settings.SharedPersistenceProperties")]
	public class ServiceClusterSettingsSharedPersistenceProperties: AbstractRepositoryObject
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
		[DataMember(Name="rootFolder")]
		public System.String RootFolder { get; set; }
		[InCondensed]
		[DataMember(Name="appFolder")]
		public System.String AppFolder { get; set; }
		[InCondensed]
		[DataMember(Name="staticContentRootFolder")]
		public System.String StaticContentRootFolder { get; set; }
		[InCondensed]
		[DataMember(Name="connector32RootFolder")]
		public System.String Connector32RootFolder { get; set; }
		[InCondensed]
		[DataMember(Name="connector64RootFolder")]
		public System.String Connector64RootFolder { get; set; }
		[InCondensed]
		[DataMember(Name="archivedLogsRootFolder")]
		public System.String ArchivedLogsRootFolder { get; set; }
		[InCondensed]
		[DataMember(Name="databaseHost")]
		public System.String DatabaseHost { get; set; }
		/// <summary>
		/// The constructor does not set this, so a new instance holds port 0 until a value is
		/// assigned.
		/// </summary>
		[DataMember(Name="databasePort")]
		public System.Int32 DatabasePort { get; set; }
		/// <summary>
		/// This also starts at 0, and nothing in this class checks that either port is in a valid
		/// range.
		/// </summary>
		[DataMember(Name="sSLPort")]
		public System.Int32 SSLPort { get; set; }
		/// <summary>
		/// This starts at 10 from the constructor. The unit is not stated here, and no bound is
		/// enforced.
		/// </summary>
		[InCondensed]
		[DataMember(Name="failoverTimeout")]
		public System.Int32 FailoverTimeout { get; set; }

		public ServiceClusterSettingsSharedPersistenceProperties():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.RootFolder = "";
			this.AppFolder = "";
			this.StaticContentRootFolder = "";
			this.Connector32RootFolder = "";
			this.Connector64RootFolder = "";
			this.ArchivedLogsRootFolder = "";
			this.DatabaseHost = "";
			this.FailoverTimeout = 10;
		}
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServiceClusterSettingsSharedPersistenceProperties;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			// The string fields go through the static Object.Equals, which accepts nulls assigned
			// after construction. The integer fields use Int32.Equals directly because they cannot
			// be null.
			if(!Object.Equals(RootFolder, other.RootFolder)) return false;
			if(!Object.Equals(AppFolder, other.AppFolder)) return false;
			if(!Object.Equals(StaticContentRootFolder, other.StaticContentRootFolder)) return false;
			if(!Object.Equals(Connector32RootFolder, other.Connector32RootFolder)) return false;
			if(!Object.Equals(Connector64RootFolder, other.Connector64RootFolder)) return false;
			if(!Object.Equals(ArchivedLogsRootFolder, other.ArchivedLogsRootFolder)) return false;
			if(!Object.Equals(DatabaseHost, other.DatabaseHost)) return false;
			if(!DatabasePort.Equals(other.DatabasePort)) return false;
			if(!SSLPort.Equals(other.SSLPort)) return false;
			if(!FailoverTimeout.Equals(other.FailoverTimeout)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Each string adds its hash times 397, or 0 when it is null, so a path that was
			// cleared to null does not throw here.
			hashCode = hashCode ^ (RootFolder == null ? 0 : RootFolder.GetHashCode())*397;
			hashCode = hashCode ^ (AppFolder == null ? 0 : AppFolder.GetHashCode())*397;
			hashCode = hashCode ^ (StaticContentRootFolder == null ? 0 : StaticContentRootFolder.GetHashCode())*397;
			hashCode = hashCode ^ (Connector32RootFolder == null ? 0 : Connector32RootFolder.GetHashCode())*397;
			hashCode = hashCode ^ (Connector64RootFolder == null ? 0 : Connector64RootFolder.GetHashCode())*397;
			hashCode = hashCode ^ (ArchivedLogsRootFolder == null ? 0 : ArchivedLogsRootFolder.GetHashCode())*397;
			hashCode = hashCode ^ (DatabaseHost == null ? 0 : DatabaseHost.GetHashCode())*397;
			hashCode = hashCode ^ (DatabasePort.GetHashCode())*397;
			hashCode = hashCode ^ (SSLPort.GetHashCode())*397;
			// An Int32 hashes to its own value, so the default timeout of 10 contributes 10 × 397
			// = 3970 to the XOR, and a port of 0 contributes nothing.
			hashCode = hashCode ^ (FailoverTimeout.GetHashCode())*397;

			return hashCode;
		}
	}
}
