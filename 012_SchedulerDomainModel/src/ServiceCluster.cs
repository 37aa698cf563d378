/*
 * Describes a named cluster as a serializable repository object that owns a nested
 * ServiceClusterSettings instance. Equality and hashing use the base comparison plus Name. The
 * settings object is serialized with the cluster but plays no part in comparisons, so two clusters
 * with the same name and base data are equal even when their settings differ.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="ServiceCluster",FullName="ServiceCluster")]
	public class ServiceCluster: AbstractRepositoryObject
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
		[DataMember(Name="name")]
		public System.String Name { get; set; }
		[DataMember(Name="settings")]
		public Scheduler.Domain.Model.ServiceClusterSettings Settings { get; set; }

		/// <summary>
		/// Settings is created here rather than left null, so a new cluster always starts with its
		/// own settings object and that object's defaults.
		/// </summary>
		public ServiceCluster():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.Name = "";
			this.Settings = new Scheduler.Domain.Model.ServiceClusterSettings();
		}
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServiceCluster;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			// The static Object.Equals treats two null names as equal and one null as unequal, and
			// otherwise compares the strings ordinally.
			if(!Object.Equals(Name, other.Name)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// A null Name contributes 0, which mirrors the null-tolerant comparison in Equals.
			hashCode = hashCode ^ (Name == null ? 0 : Name.GetHashCode())*397;

			return hashCode;
		}
	}
}
