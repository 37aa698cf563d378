/*
 * Defines a serializable repository entity for a MIME type: the Mime string, an Extensions string,
 * AdditionalHeaders and a Binary flag. Extensions is a single string here and is separate from the
 * FileExtension entity, which holds a MimeType reference. All fields start as empty strings or
 * false. Equals and GetHashCode cover the base comparison plus all four fields.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
	[DataContract]
	[Resource(Name="MimeType",FullName="MimeType")]
	public class MimeType : AbstractRepositoryObject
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
		[DataMember(Name="mime")]
		public string Mime { get; set; }

		/// <summary>
		/// Extensions holds one string that this class neither splits nor validates, and Equals
		/// compares it as a whole.
		/// </summary>
		[InCondensed]
		[DataMember(Name="extensions")]
		public string Extensions { get; set; }

		[InCondensed]
		[DataMember(Name="additionalHeaders")]
		public string AdditionalHeaders { get; set; }

		[InCondensed]
		[DataMember(Name="binary")]
		public bool Binary { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>	
		public MimeType() : base()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";
			Mime = "";
			Extensions = "";
			AdditionalHeaders = "";
			Binary = false;
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object to compare with</param>
		public override bool Equals(object obj) {
			var obj1 = obj as MimeType;
			// A MimeType loaded with a null AdditionalHeaders does not equal a freshly built one,
			// because the constructor sets that field to empty and null matches only null.
			if ((obj1 != null)
				&& (base.Equals(obj))
				&& (Mime != null ? Mime.Equals(obj1.Mime) : obj1.Mime == null)
				&& (Extensions != null ? Extensions.Equals(obj1.Extensions) : obj1.Extensions == null)
				&& (AdditionalHeaders != null ? AdditionalHeaders.Equals(obj1.AdditionalHeaders) : obj1.AdditionalHeaders == null)
				&& (Binary.Equals(obj1.Binary))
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
				result = result ^ ((Mime != null ? Mime.GetHashCode() : 0) * 397);
				result = result ^ ((Extensions != null ? Extensions.GetHashCode() : 0) * 397);
				result = result ^ ((AdditionalHeaders != null ? AdditionalHeaders.GetHashCode() : 0) * 397);
				// Binary adds 397 to the XOR when true and 0 when false.
				result = result ^ (Binary.GetHashCode() * 397);
				return result;
			}
		}
		
	}
}
