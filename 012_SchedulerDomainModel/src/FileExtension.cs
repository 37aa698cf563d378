/*
 * Defines a serializable repository entity for a file extension, made of a Name and an optional
 * MimeType, along with the id, creation, modification and modifier fields that the other entities
 * here also carry. The constructor gives every string and date a value, so only MimeType starts
 * out null. Equals and GetHashCode both start from the base comparison and then add Name, which
 * keeps the two in step.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="FileExtension",FullName="FileExtension")]
	public class FileExtension : AbstractRepositoryObject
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
		[DataMember(Name="name")]
		public string Name { get; set; }

		[DataMember(Name="mimeType")]
		public MimeType MimeType { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public FileExtension() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			Name = "";
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as FileExtension;
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (Name != null ? Name.Equals(obj1.Name) : obj1.Name == null)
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
				// A null Name adds 0 here, which matches Equals, where two null Names count as
				// equal.
				result = result ^ ((Name != null ? Name.GetHashCode() : 0) * 397);
				return result;
			}
		}
		
	}
}
