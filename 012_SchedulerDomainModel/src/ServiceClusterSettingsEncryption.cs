/*
 * Carries a cluster's encryption settings: two on/off flags and a key thumbprint string, held as a
 * serializable repository object under the cluster settings. The constructor leaves both flags
 * false and sets the thumbprint to an empty string rather than null. Equals and GetHashCode
 * combine the base comparison with all three values, in the same order in both methods.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="Encryption",FullName="ServiceCluster.Settings.Encryption")]
	public class ServiceClusterSettingsEncryption: AbstractRepositoryObject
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
		[DataMember(Name="enableEncryptQvf")]
		public System.Boolean EnableEncryptQvf { get; set; }
		[InCondensed]
		[DataMember(Name="enableEncryptQvd")]
		public System.Boolean EnableEncryptQvd { get; set; }
		[InCondensed]
		[DataMember(Name="encryptionKeyThumbprint")]
		public System.String EncryptionKeyThumbprint { get; set; }

		/// <summary>
		/// Both flags start false by default, so only the thumbprint needs an explicit empty-string
		/// starting value.
		/// </summary>
		public ServiceClusterSettingsEncryption():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.EncryptionKeyThumbprint = "";
		}
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServiceClusterSettingsEncryption;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			if(!EnableEncryptQvf.Equals(other.EnableEncryptQvf)) return false;
			if(!EnableEncryptQvd.Equals(other.EnableEncryptQvd)) return false;
			// The thumbprint is compared as an ordinal string, so values that differ only in
			// letter case are unequal.
			if(!Object.Equals(EncryptionKeyThumbprint, other.EncryptionKeyThumbprint)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// Example: with EnableEncryptQvf true and EnableEncryptQvd false, this step XORs in 1
			// × 397 = 397 and the next step XORs in 0.
			hashCode = hashCode ^ (EnableEncryptQvf.GetHashCode())*397;
			hashCode = hashCode ^ (EnableEncryptQvd.GetHashCode())*397;
			// A null thumbprint contributes 0, in step with how Object.Equals handles null in
			// Equals.
			hashCode = hashCode ^ (EncryptionKeyThumbprint == null ? 0 : EncryptionKeyThumbprint.GetHashCode())*397;

			return hashCode;
		}
	}
}
