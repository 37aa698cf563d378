/*
 * Defines a serializable repository entity holding a list of FileExtension objects for one
 * ContentLibraryType. It also has flags for whether this is the default list and whether a
 * customer changed it. Equality and hashing use the base comparison plus LibraryType, IsDefault
 * and ModifiedByCustomer. The FileExtensions list is serialized but never compared, so two
 * whitelists with different extensions but the same type and flags are equal.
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
	[Resource(Name="FileExtensionWhiteList",FullName="FileExtensionWhiteList")]
	public class FileExtensionWhiteList : AbstractRepositoryObject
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
		[DataMember(Name="libraryType")]
		public ContentLibraryType LibraryType { get; set; }

		[DataMember(Name="isDefault")]
		public bool IsDefault { get; set; }

		[DataMember(Name="modifiedByCustomer")]
		public bool ModifiedByCustomer { get; set; }

		[DataMember(Name="fileExtensions")]
		public List<FileExtension> FileExtensions { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public FileExtensionWhiteList() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			// The list starts empty rather than null, so callers can add extensions to a newly
			// built whitelist without checking for null.
			FileExtensions = new List<FileExtension>();
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as FileExtensionWhiteList;
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (LibraryType.Equals(obj1.LibraryType))
				&& (IsDefault.Equals(obj1.IsDefault))
				&& (ModifiedByCustomer.Equals(obj1.ModifiedByCustomer))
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
				result = result ^ (LibraryType.GetHashCode() * 397);
				// Each bool adds true.GetHashCode() * 397 = 397 to the XOR, or 0 when false.
				result = result ^ (IsDefault.GetHashCode() * 397);
				result = result ^ (ModifiedByCustomer.GetHashCode() * 397);
				return result;
			}
		}
		
	}
}
