/*
 * A serializable node configuration holding a name, a host name, a purpose, feature flags, a
 * temporary file path and a failover flag. It also holds lists of custom properties, tags and
 * roles, plus a ServiceCluster reference. The constructor gives every list and string a non-null
 * starting value and sets every flag to false. Equals and GetHashCode combine the base comparison
 * with the scalar fields only. CustomProperties, Tags, Roles and ServiceCluster are left out, so
 * nodes that differ only in those compare equal and hash alike.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServerNodeConfiguration : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "name")]
        [InCondensed]
        public string Name { get; set; }

        [DataMember(Name = "hostName")]
        [InCondensed]
        public string HostName { get; set; }

        [DataMember(Name = "isCentral")]
        public bool IsCentral { get; set; }

        [DataMember(Name = "nodePurpose")]
        public NodePurposeEnum NodePurpose { get; set; }

        [DataMember(Name = "engineEnabled")]
        public bool EngineEnabled { get; set; }

        [DataMember(Name = "proxyEnabled")]
        public bool ProxyEnabled { get; set; }

        [DataMember(Name = "printingEnabled")]
        public bool PrintingEnabled { get; set; }

        [DataMember(Name = "schedulerEnabled")]
        public bool SchedulerEnabled { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        /// This member is serialized under the all-lower-case key "temporaryfilepath", not in
        /// camelCase like the other keys. Renaming the key changes the serialized form.
        /// </summary>
        [DataMember(Name = "temporaryfilepath")]
        [InCondensed]
        public string Temporaryfilepath { get; set; }

        [DataMember(Name = "roles")]
        [InCondensed]
        public List<ServerNodeRole> Roles { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        [DataMember(Name = "serviceCluster")]
        [InCondensed]
        public ServiceCluster ServiceCluster { get; set; }

        [DataMember(Name = "failoverCandidate")]
        public bool FailoverCandidate { get; set; }

        public ServerNodeConfiguration()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            Name = "";
            HostName = "";
            IsCentral = false;
            // NodePurpose starts as Production, while every flag below starts false. A new node
            // therefore has no engine, proxy, printing or scheduler enabled, and is not a failover
            // candidate.
            NodePurpose = NodePurposeEnum.Production;
            EngineEnabled = false;
            ProxyEnabled = false;
            PrintingEnabled = false;
            SchedulerEnabled = false;
            Tags = new List<Tag>();
            Temporaryfilepath = "";
            Roles = new List<ServerNodeRole>();
            FailoverCandidate = false;
        }

        public override bool Equals(object obj)
        {
            var result = obj as ServerNodeConfiguration;
            // String fields use ordinal, case-sensitive matching, so HostName values that differ
            // only in case make two configurations unequal.
            return result != null && 
                   base.Equals((AbstractRepositoryObject)result) &&
                   (Name == null ? result.Name == null : Name.Equals(result.Name)) &&
                   (HostName == null ? result.HostName == null : HostName.Equals(result.HostName)) &&
                   IsCentral.Equals(result.IsCentral) &&
                   NodePurpose.Equals(result.NodePurpose) &&
                   EngineEnabled.Equals(result.EngineEnabled) &&
                   ProxyEnabled.Equals(result.ProxyEnabled) &&
                   PrintingEnabled.Equals(result.PrintingEnabled) &&
                   SchedulerEnabled.Equals(result.SchedulerEnabled) &&
                   (Temporaryfilepath == null ? result.Temporaryfilepath == null : Temporaryfilepath.Equals(result.Temporaryfilepath)) &&
                   FailoverCandidate.Equals(result.FailoverCandidate);
        }

        public override int GetHashCode()
        {
            // Six bool flags each add 397 or 0, and because every term uses the same multiplier,
            // true flags cancel in pairs. For example, EngineEnabled and ProxyEnabled both true
            // give 397 ^ 397 = 0, the same as both false. Equals still tells those cases apart.
            return base.GetHashCode() 
                ^ (Name != null ? Name.GetHashCode() : 0) * 397 
                ^ (HostName != null ? HostName.GetHashCode() : 0) * 397 
                ^ IsCentral.GetHashCode() * 397 
                ^ NodePurpose.GetHashCode() * 397 
                ^ EngineEnabled.GetHashCode() * 397 
                ^ ProxyEnabled.GetHashCode() * 397 
                ^ PrintingEnabled.GetHashCode() * 397 
                ^ SchedulerEnabled.GetHashCode() * 397 
                ^ (Temporaryfilepath != null ? Temporaryfilepath.GetHashCode() : 0) * 397 
                ^ FailoverCandidate.GetHashCode() * 397;
        }
    }
}
