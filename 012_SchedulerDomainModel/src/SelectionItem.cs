/*
 * Defines a serializable repository entity for one entry in a Selection, registered as resource
 * "Item" with the full name "Selection.Item". It refers to another object by a Type string, an
 * ObjectID and an ObjectName. Equals and GetHashCode compare the base fields plus all three.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="Item",FullName="Selection.Item")]
	public class SelectionItem : AbstractRepositoryObject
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

		[DataMember(Name="type")]
		public string Type { get; set; }

		/// <summary>
		/// The constructor does not set ObjectID, so it starts as default(Guid).
		/// </summary>
		[DataMember(Name="objectID")]
		public Guid ObjectID { get; set; }

		[DataMember(Name="objectName")]
		public string ObjectName { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public SelectionItem() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			Type = "";
			// Type and ObjectName start empty rather than null, so a fresh item takes the non-null
			// branch of Equals for both.
			ObjectName = "";
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as SelectionItem;
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (Type != null ? Type.Equals(obj1.Type) : obj1.Type == null)
				&& (ObjectID.Equals(obj1.ObjectID))
				&& (ObjectName != null ? ObjectName.Equals(obj1.ObjectName) : obj1.ObjectName == null)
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
				result = result ^ ((Type != null ? Type.GetHashCode() : 0) * 397);
				// Guid.GetHashCode mixes the Guid's bytes into one int, which is then scaled by
				// 397 like the other fields.
				result = result ^ (ObjectID.GetHashCode() * 397);
				result = result ^ ((ObjectName != null ? ObjectName.GetHashCode() : 0) * 397);
				return result;
			}
		}
		
	}
}
