/*
 * A serializable MIME type entry holding the type string, an extensions string, extra header text
 * and a binary flag, built on AbstractRepositoryObject. The constructor sets every string to empty
 * and Binary to false. Equals and GetHashCode combine the base comparison with all four fields.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class MimeType : AbstractRepositoryObject, IProxyModelObject
    {
        [DataMember(Name = "id")]
        [InCondensed]
        public override Guid ID { get; set; }
        
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "mime")]
        [InCondensed]
        public string Mime { get; set; }

        /// <summary>
        /// Extensions is held as one string rather than a list. This class does not define its
        /// format, and Equals compares the whole string as it stands.
        /// </summary>
        [DataMember(Name = "extensions")]
        [InCondensed]
        public string Extensions { get; set; }

        [DataMember(Name = "additionalHeaders")]
        [InCondensed]
        public string AdditionalHeaders { get; set; }

        [DataMember(Name = "binary")]
        [InCondensed]
        public bool Binary { get; set; }
        
        public MimeType()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Mime = "";
            Extensions = "";
            AdditionalHeaders = "";
            Binary = false;
        }
        
        public override bool Equals(object obj)
        {
            var result = obj as MimeType;
            // Each string uses ordinal, case-sensitive equality, so "Text/Plain" and "text/plain"
            // give unequal MimeType objects. A null value only matches null.
            return result != null && 
                   base.Equals((AbstractRepositoryObject) result) && 
                   (Mime == null ? result.Mime == null : Mime.Equals(result.Mime)) && 
                   (Extensions == null ? result.Extensions == null : Extensions.Equals(result.Extensions)) &&
                   (AdditionalHeaders == null ? result.AdditionalHeaders == null : AdditionalHeaders.Equals(result.AdditionalHeaders)) &&
                   Binary.Equals(result.Binary);
        }

        public override int GetHashCode()
        {
            // Binary hashes to 1 when true and 0 when false, so it adds either 397 or nothing to
            // the XOR.
            return base.GetHashCode() ^ (Mime != null ? Mime.GetHashCode() : 0) * 397 ^ (Extensions != null ? Extensions.GetHashCode() : 0) * 397 ^ (AdditionalHeaders != null ? AdditionalHeaders.GetHashCode() : 0) * 397 ^ Binary.GetHashCode() * 397;
        }
    }
}
