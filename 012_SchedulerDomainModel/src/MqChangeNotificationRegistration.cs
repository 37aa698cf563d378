/*
 * Defines a serializable repository entity that registers a service for change notifications on a
 * topic for one entity type. The registration can be narrowed by optional filters on change type,
 * entity id and changed property name. The constructor sets the three strings to empty,
 * FilterChangeType to ChangeType.Undefined, FilterEntityId to a parsed Guid and
 * FilterChangedPropertyName to null. Equals and GetHashCode cover the base comparison plus all six
 * fields, so registrations that differ in any filter are distinct.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="MqChangeNotificationRegistration",FullName="MqChangeNotificationRegistration")]
	public class MqChangeNotificationRegistration : AbstractRepositoryObject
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
		[DataMember(Name="serviceName")]
		public string ServiceName { get; set; }

		[InCondensed]
		[DataMember(Name="topic")]
		public string Topic { get; set; }

		[InCondensed]
		[DataMember(Name="entityTypeName")]
		public string EntityTypeName { get; set; }

		[InCondensed]
		[DataMember(Name="filterChangeType")]
		public ChangeType FilterChangeType { get; set; }

		[InCondensed]
		[DataMember(Name="filterEntityId")]
		public Guid FilterEntityId { get; set; }

		[InCondensed]
		[DataMember(Name="filterChangedPropertyName")]
		public string FilterChangedPropertyName { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public MqChangeNotificationRegistration() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			ServiceName = "";
			Topic = "";
			EntityTypeName = "";
			FilterChangeType = ChangeType.Undefined;
			FilterEntityId = Guid.Parse("00000000-0000-0000-0000-000000000000");
			// FilterChangedPropertyName is the only string left null here, so a new registration
			// takes the null branches in Equals and GetHashCode. If the name is later set to
			// empty, the registration no longer equals a new one.
			FilterChangedPropertyName = null;
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as MqChangeNotificationRegistration;
			// Filters are compared by value, so two registrations for the same service and topic
			// but with different FilterEntityId values are unequal.
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (ServiceName != null ? ServiceName.Equals(obj1.ServiceName) : obj1.ServiceName == null)
				&& (Topic != null ? Topic.Equals(obj1.Topic) : obj1.Topic == null)
				&& (EntityTypeName != null ? EntityTypeName.Equals(obj1.EntityTypeName) : obj1.EntityTypeName == null)
				&& (FilterChangeType.Equals(obj1.FilterChangeType))
				&& (FilterEntityId.Equals(obj1.FilterEntityId))
				&& (FilterChangedPropertyName != null ? FilterChangedPropertyName.Equals(obj1.FilterChangedPropertyName) : obj1.FilterChangedPropertyName == null)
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
				result = result ^ ((ServiceName != null ? ServiceName.GetHashCode() : 0) * 397);
				result = result ^ ((Topic != null ? Topic.GetHashCode() : 0) * 397);
				result = result ^ ((EntityTypeName != null ? EntityTypeName.GetHashCode() : 0) * 397);
				result = result ^ (FilterChangeType.GetHashCode() * 397);
				result = result ^ (FilterEntityId.GetHashCode() * 397);
				// A null FilterChangedPropertyName adds 0, so a default registration's hash
				// depends only on the base value and the other five fields.
				result = result ^ ((FilterChangedPropertyName != null ? FilterChangedPropertyName.GetHashCode() : 0) * 397);
				return result;
			}
		}
		
	}
}
