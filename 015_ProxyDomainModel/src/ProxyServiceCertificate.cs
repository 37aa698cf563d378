/*
 * Pairs a proxy service with a certificate held as a string, using the same identity and audit
 * fields as the other repository objects. Two instances are equal when the Equals(dc) check passes
 * and their X509Certificate strings match. The hash combines the base hash with the hash of the
 * certificate string.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Holds the X509 security certificate for the Proxy Service. 
    /// </summary>
    [DataContract]
    public class ProxyServiceCertificate : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "proxyService")]
        public ProxyService ProxyService { get; set; }

        [DataMember(Name = "x509Certificate")]
        public string X509Certificate { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        public ProxyServiceCertificate()
        {
            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            X509Certificate = "";
        }

        public override bool Equals(object obj)
        {
            ProxyServiceCertificate dc = obj as ProxyServiceCertificate;
            if (dc != null && Equals(dc))
            {
                // Null on both sides counts as equal. Otherwise string.Equals compares ordinally
                // and case-sensitively, so certificate text that differs in letter case or
                // whitespace is unequal.
                if (X509Certificate == null ? dc.X509Certificate == null : X509Certificate.Equals(dc.X509Certificate))
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so only the certificate hash is scaled by
            // 397. A null certificate adds 0, which matches the null handling in Equals.
            return base.GetHashCode() ^ (X509Certificate != null ? X509Certificate.GetHashCode() : 0) * 397;
        }
    }
}
