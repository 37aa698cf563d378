/*
 * A serializable settings record that holds a persistence mode, two flags and three nested
 * objects: database credentials, shared persistence properties and encryption. The constructor
 * creates each nested object, so none of them starts null. Equals and GetHashCode look only at the
 * inherited comparison, PersistenceMode, DataCollection and TasksImpersonation. A change inside a
 * nested object therefore leaves both equality and hash unchanged.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServiceClusterSettings : AbstractRepositoryObject, IProxyModelObject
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
        [DataMember(Name = "persistenceMode")] 
        public PersistenceModeEnum PersistenceMode { get; set; }

        [DataMember(Name = "databaseCredentials")] 
        public ServiceClusterSettingsDbCredentials DatabaseCredentials { get; set; }

        [DataMember(Name = "sharedPersistenceProperties")] 
        public ServiceClusterSettingsSharedPersistenceProperties SharedPersistenceProperties { get; set; }

        [DataMember(Name = "dataCollection")] 
        public bool DataCollection { get; set; }

        [DataMember(Name = "encryption")] 
        public ServiceClusterSettingsEncryption Encryption { get; set; }

        [DataMember(Name = "tasksImpersonation")] 
        public bool TasksImpersonation { get; set; }

        public ServiceClusterSettings()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            DatabaseCredentials = new ServiceClusterSettingsDbCredentials();
            SharedPersistenceProperties = new ServiceClusterSettingsSharedPersistenceProperties();
            // PersistenceMode and the two bools are not assigned here, so they keep the enum's
            // zero value and false.
            Encryption = new ServiceClusterSettingsEncryption();
        }

        public override bool Equals(object obj)
        {
            var other = obj as ServiceClusterSettings;
            if (other == null) return false;
            // The inherited comparison runs first, and the three scalar members below are checked
            // only if it passes.
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            if (!PersistenceMode.Equals(other.PersistenceMode)) return false;
            if (!DataCollection.Equals(other.DataCollection)) return false;
            if (!TasksImpersonation.Equals(other.TasksImpersonation)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // bool.GetHashCode is 1 for true and 0 for false, so DataCollection adds either 397 or
            // nothing. Every term uses the same multiplier and XOR ignores order, so
            // DataCollection=true with TasksImpersonation=false hashes the same as the reverse.
            return base.GetHashCode() ^ PersistenceMode.GetHashCode() * 397 ^ DataCollection.GetHashCode() * 397 ^ TasksImpersonation.GetHashCode() * 397;
        }
    }
}
