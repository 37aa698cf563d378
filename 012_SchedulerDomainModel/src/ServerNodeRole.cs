/*
 * Defines a serializable repository object that holds one Definition enum value. Its Equals and
 * GetHashCode extend the base class's versions with that value, so two roles are equal only when
 * the type check, the base comparison and Definition all match.
 */
using System;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Models = Scheduler.Domain.Model;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{

	[DataContract]
	[Resource(Name="ServerNodeRole",FullName="ServerNodeRole")]
	public class ServerNodeRole: AbstractRepositoryObject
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
		[DataMember(Name="definition")]
		public Scheduler.Domain.Model.DefinitionEnum Definition { get; set; }

		/// <summary>
		/// Definition is not assigned, so it starts at the enum's zero value, whichever member that
		/// is.
		/// </summary>
		public ServerNodeRole():base()
		{
			this.ID = default(System.Guid);
			this.CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
		}
		/// <summary>
		/// The as cast makes null or another type return false. Otherwise the base check must pass
		/// first, and then Definition must match.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as Scheduler.Domain.Model.ServerNodeRole;
			if (other == null) return false;

			if(!base.Equals (other)) return false;

			if(!Definition.Equals(other.Definition)) return false;

			return true;
		}

		public override int GetHashCode()
		{
			var hashCode = base.GetHashCode();
			// This uses the same field as Equals, so equal roles produce equal hashes as long as
			// the base hash follows base equality.
			hashCode = hashCode ^ (Definition.GetHashCode())*397;

			return hashCode;
		}
	}
}
