/*
 * Holds the settings for one analytic connection (name, host, port, certificate path and two
 * timeouts) as a data-contract entity built on AbstractRepositoryObject. The constructor gives
 * every string an empty value and sets both timeouts, so a new instance starts with no null
 * strings. Equals and GetHashCode use the same fields: the base result plus the six connection
 * settings. That keeps equal objects hashing alike. CustomProperties is part of neither.
 */
using Newtonsoft.Json;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Resource(Name = "AnalyticConnection", FullName = "AnalyticConnection")]
    public class AnalyticConnection : AbstractRepositoryObject
    {
        /* Standard Entity Items */

        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }


        /* Analytic Connection */

        [InCondensed]
        [DataMember(Name = "name")]
        public String Name { get; set; }

        [InCondensed]
        [DataMember(Name = "host")]
        public String Host { get; set; }

        [DataMember(Name = "port")]
        [InCondensed]
        public Int32 Port { get; set; }

        [DataMember(Name = "certificateFilePath")]
        public String CertificateFilePath { get; set; }

        [DataMember(Name = "reconnectTimeout")]
        public Int32 ReconnectTimeout { get; set; }

        [DataMember(Name = "requestTimeout")]
        public Int32 RequestTimeout { get; set; }


        public AnalyticConnection()
        {
            // new Guid() yields Guid.Empty, not a generated identifier.
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            Name = "";
            Host = "";
            CertificateFilePath = "";
            // ReconnectTimeout starts at 20 and RequestTimeout at 0; nothing in this class sets a
            // unit or range for either.
            ReconnectTimeout = 20;
            RequestTimeout = 0;
        }

        #region - Equatable and overrides -

        /// <summary>
        /// Strings compare with String.Equals, which is ordinal and case-sensitive, and two nulls
        /// count as equal. A null obj, or one of another type, fails the as-cast and returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as AnalyticConnection;
            return other != null &&
                   (base.Equals(other) && (Name == null ? other.Name == null : Name.Equals(other.Name))
                       && (Host == null ? other.Host == null : Host.Equals(other.Host))
                       && Port.Equals(other.Port)
                       && (CertificateFilePath == null ? other.CertificateFilePath == null : CertificateFilePath.Equals(other.CertificateFilePath))
                       && ReconnectTimeout.Equals(other.ReconnectTimeout)
                       && RequestTimeout.Equals(other.RequestTimeout));
        }

        public override int GetHashCode()
        {
            // Each term is multiplied before the XOR, because * binds tighter than ^. An Int32
            // hashes to itself, so Port 443 adds 443 * 397 = 175871 and the default
            // ReconnectTimeout of 20 adds 7940, while RequestTimeout 0 adds 0.
            return base.GetHashCode() ^
                (Name != null ? Name.GetHashCode() : 0) * 397 ^
                (Host != null ? Host.GetHashCode() : 0) * 397 ^
                Port.GetHashCode() * 397 ^
                (CertificateFilePath != null ? CertificateFilePath.GetHashCode() : 0) * 397 ^
                ReconnectTimeout.GetHashCode() * 397 ^
                RequestTimeout.GetHashCode() * 397;
        }

        #endregion

    }
}
