/*
 * Defines a serializable repository entity describing one server node. It holds the node's Name,
 * HostName and purpose, flags for which services run on it, and a temporary file path. It also has
 * lists of custom properties, tags and roles, plus a ServiceCluster reference. The constructor
 * sets every string to empty, every list to a new empty list and every flag to false, sets
 * NodePurpose to Production, and leaves ServiceCluster null. Equals and GetHashCode compare the
 * base fields plus the scalar fields only. CustomProperties, Tags, Roles and ServiceCluster are
 * serialized but never compared, so two nodes that differ only in those are equal.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using System.Collections.Generic;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "ServerNodeConfiguration", FullName = "ServerNodeConfiguration")]
    public class ServerNodeConfiguration : AbstractRepositoryObject
    {
        /// <summary>
        /// The ID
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
        /// CustomProperties, like Tags and Roles, is a mutable list left out of Equals and
        /// GetHashCode, so editing it does not change the hash this class computes.
        /// </summary>
        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "hostName")]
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
        /// The serialized key is all lower case, "temporaryfilepath", unlike the camelCase keys
        /// around it, and serialized data must use that exact name.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "temporaryfilepath")]
        public string Temporaryfilepath { get; set; }

        [InCondensed]
        [DataMember(Name = "roles")]
        public List<ServerNodeRole> Roles { get; set; }

        /// <summary>
        /// ServiceCluster is not set in the constructor and starts null.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "serviceCluster")]
        public ServiceCluster ServiceCluster { get; set; }

        [DataMember(Name = "failoverCandidate")]
        public bool FailoverCandidate { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>	
        public ServerNodeConfiguration()
            : base()
        {
            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            Name = "";
            HostName = "";
            IsCentral = false;
            // NodePurpose is set explicitly to Production rather than left at its enum default.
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

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj">object to compare with</param>
        public override bool Equals(object obj)
        {
            var obj1 = obj as ServerNodeConfiguration;
            // Name and HostName are compared ordinally and case-sensitively, so the same host
            // written in different letter case gives unequal configurations.
            if ((obj1 != null)
                && (base.Equals(obj))
                && (Name != null ? Name.Equals(obj1.Name) : obj1.Name == null)
                && (HostName != null ? HostName.Equals(obj1.HostName) : obj1.HostName == null)
                && (IsCentral.Equals(obj1.IsCentral))
                && (NodePurpose.Equals(obj1.NodePurpose))
                && (EngineEnabled.Equals(obj1.EngineEnabled))
                && (ProxyEnabled.Equals(obj1.ProxyEnabled))
                && (PrintingEnabled.Equals(obj1.PrintingEnabled))
                && (SchedulerEnabled.Equals(obj1.SchedulerEnabled))
                && (Temporaryfilepath != null ? Temporaryfilepath.Equals(obj1.Temporaryfilepath) : obj1.Temporaryfilepath == null)
                && (FailoverCandidate.Equals(obj1.FailoverCandidate))
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = base.GetHashCode();
                result = result ^ ((Name != null ? Name.GetHashCode() : 0) * 397);
                result = result ^ ((HostName != null ? HostName.GetHashCode() : 0) * 397);
                // Each of the six bool flags adds 397 when true and 0 when false, and NodePurpose
                // adds the hash of its underlying enum value times 397.
                result = result ^ (IsCentral.GetHashCode() * 397);
                result = result ^ (NodePurpose.GetHashCode() * 397);
                result = result ^ (EngineEnabled.GetHashCode() * 397);
                result = result ^ (ProxyEnabled.GetHashCode() * 397);
                result = result ^ (PrintingEnabled.GetHashCode() * 397);
                result = result ^ (SchedulerEnabled.GetHashCode() * 397);
                // Any field added to Equals must also be mixed in here, or configurations that
                // compare equal could get different hashes.
                result = result ^ ((Temporaryfilepath != null ? Temporaryfilepath.GetHashCode() : 0) * 397);
                result = result ^ (FailoverCandidate.GetHashCode() * 397);
                return result;
            }
        }
    }
}
