/*
 * A serializable record of shared storage folder paths, a database host with two ports, and a
 * failover timeout. The constructor sets every path and the host to an empty string and
 * FailoverTimeout to 10, and leaves both ports at 0. Equals compares all ten of these values after
 * the inherited comparison, and GetHashCode folds in the same ten. A change to any path, the host,
 * a port or the timeout therefore changes equality.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServiceClusterSettingsSharedPersistenceProperties : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensedAttribute]
        [DataMember(Name = "id")] 
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")] 
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")] 
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "rootFolder")] 
        public string RootFolder { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "appFolder")] 
        public string AppFolder { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "staticContentRootFolder")] 
        public string StaticContentRootFolder { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "connector32RootFolder")] 
        public string Connector32RootFolder { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "connector64RootFolder")] 
        public string Connector64RootFolder { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "archivedLogsRootFolder")] 
        public string ArchivedLogsRootFolder { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "databaseHost")] 
        public string DatabaseHost { get; set; }

        /// <summary>
        /// DatabasePort and SSLPort carry no InCondensedAttribute. The only other members without
        /// it are the creation and modification dates and ModifiedByUserName.
        /// </summary>
        [DataMember(Name = "databasePort")] 
        public int DatabasePort { get; set; }

        /// <summary>
        /// The DataMember renames SSLPort to sSLPort on the wire, so serialized payloads must use
        /// that exact casing.
        /// </summary>
        [DataMember(Name = "sSLPort")] 
        public int SSLPort { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "failoverTimeout")] 
        public int FailoverTimeout { get; set; }

        public ServiceClusterSettingsSharedPersistenceProperties()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            RootFolder = "";
            AppFolder = "";
            StaticContentRootFolder = "";
            Connector32RootFolder = "";
            Connector64RootFolder = "";
            ArchivedLogsRootFolder = "";
            DatabaseHost = "";
            // FailoverTimeout is the only member here given a non-zero, non-empty starting value.
            FailoverTimeout = 10;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ServiceClusterSettingsSharedPersistenceProperties;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            // Each string check treats two nulls as equal and otherwise compares ordinally.
            // "C:\Data" and "c:\data" therefore count as different.
            if (RootFolder != null ? !RootFolder.Equals(other.RootFolder) : other.RootFolder != null) return false;
            if (AppFolder != null ? !AppFolder.Equals(other.AppFolder) : other.AppFolder != null) return false;
            if (StaticContentRootFolder != null ? !StaticContentRootFolder.Equals(other.StaticContentRootFolder) : other.StaticContentRootFolder != null) return false;
            if (Connector32RootFolder != null ? !Connector32RootFolder.Equals(other.Connector32RootFolder) : other.Connector32RootFolder != null) return false;
            if (Connector64RootFolder != null ? !Connector64RootFolder.Equals(other.Connector64RootFolder) : other.Connector64RootFolder != null) return false;
            if (ArchivedLogsRootFolder != null ? !ArchivedLogsRootFolder.Equals(other.ArchivedLogsRootFolder) : other.ArchivedLogsRootFolder != null) return false;
            if (DatabaseHost != null ? !DatabaseHost.Equals(other.DatabaseHost) : other.DatabaseHost != null) return false;
            if (!DatabasePort.Equals(other.DatabasePort)) return false;
            if (!SSLPort.Equals(other.SSLPort)) return false;
            if (!FailoverTimeout.Equals(other.FailoverTimeout)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Ten terms, each multiplied by 397, are combined with XOR, and int.GetHashCode
            // returns the value itself. With the default FailoverTimeout of 10, that term is 3970.
            // Two int fields holding the same value cancel: DatabasePort and SSLPort both set to
            // 4432 give 1759504 ^ 1759504 = 0. The multiplication wraps on overflow in the default
            // unchecked context.
            return base.GetHashCode() ^ (RootFolder != null ? RootFolder.GetHashCode() : 0) * 397 ^ (AppFolder != null ? AppFolder.GetHashCode() : 0) * 397 ^ (StaticContentRootFolder != null ? StaticContentRootFolder.GetHashCode() : 0) * 397 ^ (Connector32RootFolder != null ? Connector32RootFolder.GetHashCode() : 0) * 397 ^ (Connector64RootFolder != null ? Connector64RootFolder.GetHashCode() : 0) * 397 ^ (ArchivedLogsRootFolder != null ? ArchivedLogsRootFolder.GetHashCode() : 0) * 397 ^ (DatabaseHost != null ? DatabaseHost.GetHashCode() : 0) * 397 ^ DatabasePort.GetHashCode() * 397 ^ SSLPort.GetHashCode() * 397 ^ FailoverTimeout.GetHashCode() * 397;
        }
    }
}
