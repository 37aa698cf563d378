/*
 * Defines a serializable repository entity describing a stored file through its Location, Size,
 * Hash, SyncDirection and FileType. The constructor sets the strings to empty, Size to -1 and
 * SyncDirection to BiDirectional, and leaves FileType at its enum default. Equals and GetHashCode
 * use the base comparison plus all five fields, so changing any one of them makes two references
 * unequal.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="FileReference",FullName="FileReference")]
	public class FileReference : AbstractRepositoryObject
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
		[DataMember(Name="location")]
		public string Location { get; set; }

		[InCondensed]
		[DataMember(Name="size")]
		public long Size { get; set; }

		[InCondensed]
		[DataMember(Name="hash")]
		public string Hash { get; set; }

		[DataMember(Name="syncDirection")]
		public SyncDirectionEnum SyncDirection { get; set; }

		[InCondensed]
		[DataMember(Name="fileType")]
		public FileTypeEnum FileType { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public FileReference() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			Location = "";
			// Size starts at -1 rather than 0, so a freshly built reference never equals one
			// recorded with Size 0.
			Size = -1;
			Hash = "";
			SyncDirection = SyncDirectionEnum.BiDirectional;
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as FileReference;
			// Strings are compared with ordinal, case-sensitive String.Equals, and a null field on
			// this side matches only a null on the other side.
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (Location != null ? Location.Equals(obj1.Location) : obj1.Location == null)
				&& (Size.Equals(obj1.Size))
				&& (Hash != null ? Hash.Equals(obj1.Hash) : obj1.Hash == null)
				&& (SyncDirection.Equals(obj1.SyncDirection))
				&& (FileType.Equals(obj1.FileType))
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
				result = result ^ ((Location != null ? Location.GetHashCode() : 0) * 397);
				// Size is a long, and long.GetHashCode folds its high and low 32 bits together
				// before the result is multiplied by 397.
				result = result ^ (Size.GetHashCode() * 397);
				result = result ^ ((Hash != null ? Hash.GetHashCode() : 0) * 397);
				result = result ^ (SyncDirection.GetHashCode() * 397);
				result = result ^ (FileType.GetHashCode() * 397);
				return result;
			}
		}
		
	}
}
