/*
 * Defines a serializable record for one piece of static content: where its data is (data location,
 * blob id, size, file name), how it is addressed (logical and external paths) and how it is served
 * (cache policy, serve options, security type). The constructor gives every string and the Files
 * list a non-null value, so a new instance compares and hashes without hitting nulls. Equals and
 * GetHashCode first defer to the base class and then fold in the content fields. The two methods
 * must list the same fields, or equal objects could get different hashes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name = "StaticContentReference", FullName = "StaticContentReference")]
	public class StaticContentReference : AbstractRepositoryObject, IStaticContentReferenceBase
	{
		[InCondensed]
		[DataMember(Name = "id")]
		public override Guid ID { get; set; }

		[DataMember(Name = "createdDate")]
		public override DateTime CreatedDate { get; set; }

		[DataMember(Name = "modifiedDate")]
		public override DateTime ModifiedDate { get; set; }

		[DataMember(Name = "modifiedByUserName")]
		public override string ModifiedByUserName { get; set; }

		[DataMember(Name = "creationType")]
		public CreationTypeEnum CreationType { get; set; }

		[DataMember(Name = "staticContentSecurityType")]
		public StaticContentSecurityTypeEnum StaticContentSecurityType { get; set; }
		/// <summary>
		/// Files is left out of both Equals and GetHashCode, so two references with different file
		/// lists still compare equal when their other fields match.
		/// </summary>
		[DataMember(Name = "files")]
		public List<FileReference> Files { get; set; } 
        
		[InCondensed]
		[DataMember(Name = "dataLocation")]
		public string DataLocation { get; set; }

		[DataMember(Name = "blobId")]
		public Guid BlobId { get; set; }

		[DataMember(Name = "size")]
		public long Size { get; set; }

		[DataMember(Name = "fileName")]
		public string FileName { get; set; }

		[DataMember(Name = "staticContentDataType")]
		public StaticContentDataTypeEnum StaticContentDataType { get; set; }
        
		[InCondensed]
		[DataMember(Name = "logicalPath")]
		public string LogicalPath { get; set; }

		[InCondensed]
		[DataMember(Name = "externalPath")]
		public string ExternalPath { get; set; }

		[DataMember(Name = "cachePolicy")]
		public CachePolicyEnum CachePolicy { get; set; }

		[InCondensed]
		[DataMember(Name = "serveOptions")]
		public long ServeOptions { get; set; }

		

		/// <summary>
		/// StaticContentSecurityType, BlobId and CachePolicy are not assigned here and keep their
		/// type defaults; every other field gets an explicit starting value.
		/// </summary>
		public StaticContentReference()
		{
			this.ID = new Guid();
			this.CreatedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.CreationType = CreationTypeEnum.Added;
			this.Files = new List<FileReference>();
			this.DataLocation = "";
			// Size starts at -1 rather than 0, so in Equals an unset size never matches a real
			// zero-byte size.
			this.Size = -1;
			this.FileName = "";
			this.StaticContentDataType = StaticContentDataTypeEnum.File;
			this.LogicalPath = "";
			this.ExternalPath = "";
			this.ServeOptions = 0;
		}

		/// <summary>
		/// Each string field uses the null-aware pattern: two nulls match, null never matches a
		/// string (not even empty), and otherwise String.Equals compares ordinally, so a difference
		/// in case makes the objects unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as StaticContentReference;

			return other != null &&
							base.Equals(other) &&
							CreationType.Equals(other.CreationType) &&
							StaticContentSecurityType.Equals(other.StaticContentSecurityType)  &&
							(DataLocation == null ? other.DataLocation == null : DataLocation.Equals(other.DataLocation)) &&
							BlobId.Equals(other.BlobId) &&
							Size.Equals(other.Size) &&
							(FileName == null ? other.FileName == null : FileName.Equals(other.FileName)) &&
							StaticContentDataType.Equals(other.StaticContentDataType) &&
							(LogicalPath == null ? other.LogicalPath == null : LogicalPath.Equals(other.LogicalPath)) &&
							(ExternalPath == null ? other.ExternalPath == null : ExternalPath.Equals(other.ExternalPath)) &&
							CachePolicy.Equals(other.CachePolicy) &&
							ServeOptions.Equals(other.ServeOptions);
		}

		/// <summary>
		/// Each field's hash is multiplied by 397 before it is XORed in, because * binds tighter
		/// than ^. A null string contributes 0. unchecked lets the multiply wrap instead of
		/// throwing in a checked build.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				var result = base.GetHashCode();
				result = result ^ CreationType.GetHashCode() * 397;
				result = result ^ StaticContentSecurityType.GetHashCode() * 397;
				result = result ^ (DataLocation != null ? DataLocation.GetHashCode() : 0) * 397;
				result = result ^ BlobId.GetHashCode() * 397;
				result = result ^ Size.GetHashCode() * 397;
				result = result ^ (FileName != null ? FileName.GetHashCode() : 0) * 397;
				result = result ^ StaticContentDataType.GetHashCode() * 397;
				result = result ^ (LogicalPath != null ? LogicalPath.GetHashCode() : 0) * 397;
				result = result ^ (ExternalPath != null ? ExternalPath.GetHashCode() : 0) * 397;
				result = result ^ CachePolicy.GetHashCode() * 397;
				result = result ^ ServeOptions.GetHashCode() * 397;

				return result;
			}        
		}        
	}
}
