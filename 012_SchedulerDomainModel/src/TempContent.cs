/*
 * Defines a serializable temporary content record. It has the same data location, blob, size, file
 * name, path, cache and serve fields as the static content reference, plus an owner, an anonymous
 * owner id, an expiration date and a serve-once flag. The constructor gives every string an empty
 * value, sets Size to -1 and ExpirationDate to the SQLMinValue constant, and leaves Owner null.
 * Equals and GetHashCode combine the base class result with every field except Owner. The two
 * methods must keep the same field list.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name = "TempContent", FullName = "TempContent")]
	public class TempContent : AbstractRepositoryObject, IStaticContentReferenceBase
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

		/// <summary>
		/// Owner is neither initialized nor compared, so two records that differ only in owner are
		/// equal.
		/// </summary>
		[DataMember(Name = "owner")]
		public User Owner { get; set; }

		[DataMember(Name = "expirationDate")]
		public DateTime ExpirationDate { get; set; }

		/// <summary>
		/// ServeOnce starts false and is part of equality, so flipping it makes an instance unequal
		/// to an otherwise identical copy.
		/// </summary>
		[DataMember(Name = "serveOnce")]
		public bool ServeOnce { get; set; }

		[DataMember(Name = "anonymousOwnerUserId")]
		public string AnonymousOwnerUserId { get; set; }
		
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

		

		public TempContent()
		{
			this.ID = new Guid();
			this.CreatedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedDate = DateTimeUtilities.SQLMinValue;
			this.ModifiedByUserName = "";
			this.ExpirationDate = DateTimeUtilities.SQLMinValue;
			this.ServeOnce = false;
			this.AnonymousOwnerUserId = "";
			this.DataLocation = "";
			// Size -1 keeps a new record distinct from one that holds zero bytes.
			this.Size = -1;
			this.FileName = "";
			this.StaticContentDataType = StaticContentDataTypeEnum.File;
			this.LogicalPath = "";
			this.ExternalPath = "";
			this.ServeOptions = 0;
		}

		/// <summary>
		/// Because &amp;&amp; short-circuits, the comparison stops at the first mismatch. String
		/// fields use ordinal comparison, and two nulls count as equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as TempContent;

			return other != null &&
							base.Equals(other) &&
							ExpirationDate.Equals(other.ExpirationDate) &&
							ServeOnce.Equals(other.ServeOnce) &&
							(AnonymousOwnerUserId == null ? other.AnonymousOwnerUserId == null : AnonymousOwnerUserId.Equals(other.AnonymousOwnerUserId)) &&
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
		/// For example, ServeOnce true XORs in 1*397 = 397, while false hashes to 0 and contributes
		/// nothing. unchecked lets the products wrap instead of throwing.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				var result = base.GetHashCode();
				result = result ^ ExpirationDate.GetHashCode() * 397;
				result = result ^ ServeOnce.GetHashCode() * 397;
				result = result ^ (AnonymousOwnerUserId != null ? AnonymousOwnerUserId.GetHashCode() : 0) * 397;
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
