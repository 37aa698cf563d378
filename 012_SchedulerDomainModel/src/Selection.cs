/*
 * Defines a serializable repository entity holding an ordered List of SelectionItem entries. Items
 * starts as an empty list, so callers can add to a new Selection without checking for null.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using System.Collections.Generic;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="Selection",FullName="Selection")]
	public class Selection : AbstractRepositoryObject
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

		[DataMember(Name="items")]
		public List<SelectionItem> Items { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public Selection() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			Items = new List<SelectionItem>();
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as Selection;
			// Equality rests only on the base comparison and Items is not compared, so two
			// Selections with different items are equal whenever the base says they are.
			if ((obj1 != null)
				&& (base.Equals(obj))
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
				// The hash is just the base hash, which matches Equals, since Equals adds no
				// fields of its own.
				var result = base.GetHashCode();
				return result;
			}
		}
		
	}
}
