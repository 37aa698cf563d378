/*
 * Holds the same content fields as the full static content reference, under the same serialized
 * member names, but has no constructor and no equality overrides. Its strings therefore start as
 * null, and comparison and hashing come from AbstractRepositoryObject.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;

namespace Scheduler.Domain.Model
{
    [DataContract]
    public class StaticContentReferenceBase : AbstractRepositoryObject, IStaticContentReferenceBase
    {
		[DataMember(Name = "id")]
		public override Guid ID { get; set; }

		[DataMember(Name = "createdDate")]
		public override DateTime CreatedDate { get; set; }

		[DataMember(Name = "modifiedDate")]
		public override DateTime ModifiedDate { get; set; }

		[DataMember(Name = "modifiedByUserName")]
		public override string ModifiedByUserName { get; set; }

		[DataMember(Name = "dataLocation")]
		public string DataLocation { get; set; }

		[DataMember(Name = "blobId")]
		public Guid BlobId { get; set; }

		/// <summary>
		/// With no constructor, Size defaults to 0 here, not the -1 that StaticContentReference and
		/// TempContent start with.
		/// </summary>
		[DataMember(Name = "size")]
		public long Size { get; set; }

		[DataMember(Name = "fileName")]
		public string FileName { get; set; }

		[DataMember(Name = "staticContentDataType")]
		public StaticContentDataTypeEnum StaticContentDataType { get; set; }

		[DataMember(Name = "logicalPath")]
		public string LogicalPath { get; set; }

		[DataMember(Name = "externalPath")]
		public string ExternalPath { get; set; }

		[DataMember(Name = "cachePolicy")]
		public CachePolicyEnum CachePolicy { get; set; }

		[DataMember(Name = "serveOptions")]
		public long ServeOptions { get; set; }
	}
}
