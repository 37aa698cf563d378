/*
 * A serializable model entry that pairs a file extension name with a MimeType, built on
 * AbstractRepositoryObject. The constructor gives the audit fields and Name non-null starting
 * values. Equals and GetHashCode combine the base comparison with Name only.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class FileExtension : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "name")]
        [InCondensed]
        public string Name { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned. Equals and
        /// GetHashCode ignore it, so two entries that differ only in MimeType compare equal.
        /// </summary>
        [DataMember(Name = "mimeType")]
        public MimeType MimeType { get; set; }
        
        public FileExtension()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Name = "";
        }
        
        public override bool Equals(object obj)
        {
            var result = obj as FileExtension;
            // Name uses ordinal, case-sensitive string.Equals. Two null names match, but a null
            // name and an empty name do not.
            return result != null && 
                   base.Equals((AbstractRepositoryObject)result) && 
                   (Name == null ? result.Name == null : Name.Equals(result.Name));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ (Name != null ? Name.GetHashCode() : 0) * 397;
        }
    }
}
