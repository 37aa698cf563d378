/*
 * Holds the settings of one analytic connection as a serializable repository object: a name, host
 * and port, a certificate file path and two timeouts. It also implements the identity and audit
 * fields that AbstractRepositoryObject declares abstract. The constructor gives every string and
 * list a non-null starting value. Equals adds the connection settings to the base comparison of
 * ID, dates, user name and SchemaPath, and GetHashCode mixes the same settings into the base hash
 * so the two stay in step.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class AnalyticConnection : AbstractRepositoryObject, IProxyModelObject
    {
        #region AbstractRepositoryObject fields

        /// <summary>
        /// The override carries its own DataMember so the serialized name stays "id".
        /// </summary>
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
        /// Not compared by Equals or hashed, so two connections that differ only in their custom
        /// property values still count as equal.
        /// </summary>
        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        #endregion

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }
        
        [InCondensed]
        [DataMember(Name = "host")]
        public string Host { get; set; }
        
        [InCondensed]
        [DataMember(Name = "port")]
        public int Port { get; set; }
        
        [DataMember(Name = "certificateFilePath")]
        public string CertificateFilePath { get; set; }
        
        [DataMember(Name = "reconnectTimeout")]
        public int ReconnectTimeout { get; set; }
        
        [DataMember(Name = "requestTimeout")]
        public int RequestTimeout { get; set; }

        /// <summary>
        /// New objects start with an empty ID, DateTimeUtilities.SQLMinValue for both dates and
        /// empty strings, so a freshly built instance holds no null strings; Port is left at 0.
        /// </summary>
        public AnalyticConnection()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            Name = "";
            Host = "";
            CertificateFilePath = "";
            // ReconnectTimeout starts at 20 while RequestTimeout starts at 0; nothing here
            // attaches a unit to either.
            ReconnectTimeout = 20;
            RequestTimeout = 0;
        }

        public override bool Equals(object obj)
        {
            // A null, or an object of another repository type such as a DataConnection, fails the
            // cast and yields false.
            var other = obj as AnalyticConnection;
            if (other == null) return false;
            // The cast selects the protected Equals(AbstractRepositoryObject) overload, which
            // checks ID, both dates, ModifiedByUserName and SchemaPath.
            if (!Equals((AbstractRepositoryObject)other)) return false;
            if (Name == null ? other.Name != null : !Name.Equals(other.Name)) return false;
            if (Host == null ? other.Host != null : !Host.Equals(other.Host)) return false;
            if (!Port.Equals(other.Port)) return false;
            if (CertificateFilePath == null ? other.CertificateFilePath != null : !CertificateFilePath.Equals(other.CertificateFilePath)) return false;
            if (!ReconnectTimeout.Equals(other.ReconnectTimeout)) return false;
            if (!RequestTimeout.Equals(other.RequestTimeout)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // Multiplication binds tighter than XOR, so each field's hash is multiplied by 397 and
            // then XORed in; a null string adds 0*397 = 0 and leaves the hash unchanged.
            hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (Host != null ? Host.GetHashCode() : 0)*397;
            hashCode = hashCode ^ Port.GetHashCode()*397;
            hashCode = hashCode ^ (CertificateFilePath != null ? CertificateFilePath.GetHashCode() : 0)*397;     
            hashCode = hashCode ^ ReconnectTimeout.GetHashCode()*397;
            hashCode = hashCode ^ RequestTimeout.GetHashCode()*397;
            return hashCode;
        }
    }
}
