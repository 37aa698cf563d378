/*
 * Defines one named setting of a user directory, with a category, a setting type, a plain value
 * and a separate secret value flagged by Secret. The resource FullName places it under
 * UserDirectory, whose Settings list holds these. Equality and hashing extend the base fields with
 * all six of its own members.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "Settings", FullName = "UserDirectory.Settings")]
    public class UserDirectorySettings : AbstractRepositoryObject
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

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "category")]
        public string Category { get; set; }

        [DataMember(Name = "userDirectorySettingType")]
        public UserDirectorySettingTypeEnum UserDirectorySettingType { get; set; }

        /// <summary>
        /// Secret only flags the setting; the class keeps Value and SecretValue as two independent
        /// fields and copies nothing between them.
        /// </summary>
        [DataMember(Name = "secret")]
        public bool Secret { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "secretValue")]
        public string SecretValue { get; set; }

        public UserDirectorySettings()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Name = "";
            Category = "";
            // New settings default to the String setting type and a non-secret empty value.
            UserDirectorySettingType = UserDirectorySettingTypeEnum.String;
            Secret = false;
            // SecretValue is not assigned here and stays null until set.
            Value = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as UserDirectorySettings;
            if (other == null) return false;
            // SecretValue takes part in equality, and == accepts a null on either side, so an
            // unset SecretValue equals only another unset one.
            return base.Equals(other) &&
                   Name == other.Name &&
                   Category == other.Category &&
                   UserDirectorySettingType.Equals(other.UserDirectorySettingType) &&
                   Secret.Equals(other.Secret) &&
                   Value == other.Value &&
                   SecretValue == other.SecretValue;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;
                hashCode = hashCode ^ (Category != null ? Category.GetHashCode() : 0)*397;
                hashCode = hashCode ^ UserDirectorySettingType.GetHashCode()*397;
                hashCode = hashCode ^ Secret.GetHashCode()*397;
                hashCode = hashCode ^ (Value != null ? Value.GetHashCode() : 0)*397;
                // The null check keeps an unset SecretValue from throwing and makes it add 0 to
                // the hash.
                hashCode = hashCode ^ (SecretValue != null ? SecretValue.GetHashCode() : 0)*397;
                return hashCode;
            }
        }
    }
}
