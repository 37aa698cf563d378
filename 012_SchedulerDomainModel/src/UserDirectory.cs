/*
 * Defines a user directory configuration with its connector type, configured and operational
 * state, sync status, errors, settings and tags. The constructor gives each member a default,
 * including a descriptive UserDirectoryName and an ActiveDirectory connector Type string. Equals
 * and GetHashCode extend the base comparison with every scalar member and leave Settings and Tags
 * out of both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "UserDirectory", FullName = "UserDirectory")]
    public class UserDirectory : AbstractRepositoryObject
    {
        /// <summary>
        /// ID, Name and Type carry InCondensed in addition to their DataMember names.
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

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "userDirectoryName")]
        public string UserDirectoryName { get; set; }

        [DataMember(Name = "configured")]
        public bool Configured { get; set; }

        [DataMember(Name = "operational")]
        public bool Operational { get; set; }

        [InCondensed]
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "syncOnlyLoggedInUsers")]
        public bool SyncOnlyLoggedInUsers { get; set; }

        /// <summary>
        /// SyncStatus and the two sync timestamps below record sync progress; because Equals
        /// includes them, a sync run makes the instance unequal to a copy taken before it.
        /// </summary>
        [DataMember(Name = "syncStatus")]
        public SyncStatusEnum SyncStatus { get; set; }

        [DataMember(Name = "syncLastStarted")]
        public DateTime SyncLastStarted { get; set; }

        [DataMember(Name = "syncLastSuccessfulEnded")]
        public DateTime SyncLastSuccessfulEnded { get; set; }

        [DataMember(Name = "configuredError")]
        public string ConfiguredError { get; set; }

        [DataMember(Name = "operationalError")]
        public string OperationalError { get; set; }

        [DataMember(Name = "settings")]
        public List<UserDirectorySettings> Settings { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        [DataMember(Name = "creationType")]
        public CreationTypeEnum CreationType { get; set; }

        public UserDirectory()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Name = "";
            // Both strings are plain defaults; nothing in this class links Type to the entries in
            // Settings.
            UserDirectoryName = "Queries user directory via the corresponding User Directory Connector";
            Configured = false;
            Operational = false;
            Type = "Repository.UserDirectoryConnectors.ActiveDirectory.ActiveDirectory";
            // The only flag that defaults to true; Configured and Operational start false.
            SyncOnlyLoggedInUsers = true;
            SyncStatus = SyncStatusEnum.Idle;
            SyncLastStarted = DateTimeUtilities.SQLMinValue;
            SyncLastSuccessfulEnded = DateTimeUtilities.SQLMinValue;
            ConfiguredError = "";
            OperationalError = "";
            // Settings and Tags start as empty lists so they can be appended to directly.
            Settings = new List<UserDirectorySettings>();
            Tags = new List<Tag>();
            CreationType = CreationTypeEnum.Added;
        }

        public override bool Equals(object obj)
        {
            // The as-cast returns false for null and for any other type, including sibling
            // subclasses whose base fields match.
            var other = obj as UserDirectory;
            if (other == null) return false;
            // Status and error fields are compared too, so two records for the same directory
            // differ whenever one has a newer sync timestamp or different error text.
            return base.Equals(other) &&
                   Name == other.Name &&
                   UserDirectoryName == other.UserDirectoryName &&
                   Configured.Equals(other.Configured) &&
                   Operational.Equals(other.Operational) &&
                   Type == other.Type &&
                   SyncOnlyLoggedInUsers.Equals(other.SyncOnlyLoggedInUsers) &&
                   SyncStatus.Equals(other.SyncStatus) &&
                   SyncLastStarted.Equals(other.SyncLastStarted) &&
                   SyncLastSuccessfulEnded.Equals(other.SyncLastSuccessfulEnded) &&
                   ConfiguredError == other.ConfiguredError &&
                   OperationalError == other.OperationalError &&
                   CreationType.Equals(other.CreationType);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each member compared in Equals is folded in as its hash times 397, XORed into
                // the running value, with null strings counted as 0 and enums hashed through their
                // own GetHashCode; Settings and Tags are left out to match Equals.
                var hashCode = base.GetHashCode();
                hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;
                hashCode = hashCode ^ (UserDirectoryName != null ? UserDirectoryName.GetHashCode() : 0)*397;
                hashCode = hashCode ^ Configured.GetHashCode()*397;
                hashCode = hashCode ^ Operational.GetHashCode()*397;
                hashCode = hashCode ^ (Type != null ? Type.GetHashCode() : 0)*397;
                hashCode = hashCode ^ SyncOnlyLoggedInUsers.GetHashCode()*397;
                hashCode = hashCode ^ SyncStatus.GetHashCode()*397;
                hashCode = hashCode ^ SyncLastStarted.GetHashCode()*397;
                hashCode = hashCode ^ SyncLastSuccessfulEnded.GetHashCode()*397;
                hashCode = hashCode ^ (ConfiguredError != null ? ConfiguredError.GetHashCode() : 0)*397;
                hashCode = hashCode ^ (OperationalError != null ? OperationalError.GetHashCode() : 0)*397;
                hashCode = hashCode ^ CreationType.GetHashCode()*397;
                return hashCode;
            }
        }
    }
}
