/*
 * Holds a database user name and password as a serializable repository object nested under the
 * cluster settings. Equality and hashing add both strings to the base comparison and handle null
 * on either side. The password therefore decides, together with the user name, whether two
 * credential objects compare equal.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="DbCredentials",FullName="ServiceCluster.Settings.DbCredentials")]
	public class ServiceClusterSettingsDbCredentials: AbstractRepositoryObject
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
		[DataMember(Name="userName")]
		public System.String UserName { get; set; }
		[InCondensed]
		[DataMember(Name="password")]
		public System.String Password { get; set; }

		/// <summary>
		/// Only UserName is set to an empty string. Password keeps its default of null until
		/// assigned, so code that reads it must allow for null.
		/// </summary>
		public ServiceClusterSettingsDbCredentials():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.UserName = "";
		}
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServiceClusterSettingsDbCredentials;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			if(!Object.Equals(UserName, other.UserName)) return false;
			// Object.Equals makes a null Password equal only to another null Password, never to an
			// empty string.
			if(!Object.Equals(Password, other.Password)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			hashCode = hashCode ^ (UserName == null ? 0 : UserName.GetHashCode())*397;
			// A null Password contributes 0 and so leaves the running value unchanged, which
			// matches how Equals treats null.
			hashCode = hashCode ^ (Password == null ? 0 : Password.GetHashCode())*397;

			return hashCode;
		}
	}
}
