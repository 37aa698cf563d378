/*
 * Defines two data-contract models, App and AppContent, both deriving from
 * AbstractRepositoryObject and implementing IProxyModelObject. Each class overrides the four audit
 * members inherited from the base and gives each one its own serialized name. Each constructor
 * seeds those members, and App's constructor also fills strings, dates and lists with starting
 * values. Equals and GetHashCode combine the base result with a chosen set of scalar members.
 * AppContent points at an App, but neither that reference nor App's own lists and object members
 * take part in equality or hashing.
 */
using Garvovex.Sense.ExtendedFramework.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Under DataContract serialization only members carrying DataMember are written and read, each
    /// under the lower-camel Name given. The InCondensed attribute is placed on a subset of them:
    /// id, name, appId, publishTime, published, stream, savedInProductVersion, migrationHash and
    /// availabilityStatus.
    /// </summary>
    [DataContract]
    public class App : AbstractRepositoryObject, IProxyModelObject
    {
        /// <summary>
        /// ID, CreatedDate, ModifiedDate and ModifiedByUserName override base members, so code
        /// working through the base type sees these values.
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "appId")]
        public string AppId { get; set; }

        /// <summary>
        /// SourceAppId and TargetAppId are not set by the constructor, so they start as Guid.Empty;
        /// both take part in Equals and GetHashCode.
        /// </summary>
        [DataMember(Name = "sourceAppId")]
        public Guid SourceAppId { get; set; }

        [DataMember(Name = "targetAppId")]
        public Guid TargetAppId { get; set; }

        [InCondensed]
        [DataMember(Name = "publishTime")]
        public DateTime PublishTime { get; set; }

        [InCondensed]
        [DataMember(Name = "published")]
        public bool Published { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Stream, like Owner, is left null by the constructor and is not compared in Equals.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "stream")]
        public Stream Stream { get; set; }

        [DataMember(Name = "fileSize")]
        public long FileSize { get; set; }

        [DataMember(Name = "lastReloadTime")]
        public DateTime LastReloadTime { get; set; }

        [DataMember(Name = "thumbnail")]
        public string Thumbnail { get; set; }

        [InCondensed]
        [DataMember(Name = "savedInProductVersion")]
        public string SavedInProductVersion { get; set; }

        [InCondensed]
        [DataMember(Name = "migrationHash")]
        public string MigrationHash { get; set; }

        [DataMember(Name = "dynamicColor")]
        public string DynamicColor { get; set; }

        [InCondensed]
        [DataMember(Name = "availabilityStatus")]
        public AppAvailabilityStatus AvailabilityStatus { get; set; }

        /// <summary>
        /// Strings start as "", lists start empty, and dates start at
        /// DateTimeUtilities.SQLMinValue. AvailabilityStatus starts as NotApplicable. Owner and
        /// Stream stay null. A serializer that skips constructors, as DataContractSerializer does,
        /// will not apply these defaults to members that are missing from the input.
        /// </summary>
        public App()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            Name = "";
            AppId = "";
            PublishTime = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            Published = false;
            Tags = new List<Tag>();
            Description = "";
            FileSize = 0;
            LastReloadTime = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            Thumbnail = "";
            SavedInProductVersion = "";
            MigrationHash = "";
            DynamicColor = "";
            AvailabilityStatus = AppAvailabilityStatus.NotApplicable;
        }
        
        /// <summary>
        /// A null argument, or one that is not an App, gives false. Otherwise base.Equals must hold
        /// as well. Strings use ordinal, case-sensitive comparison, and two nulls count as equal.
        /// DateTime values compare ticks and ignore Kind. CustomProperties, Owner, Tags and Stream
        /// are not compared here.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as App;
            if (other == null) return false;
            return base.Equals(other) && (Name == null ? other.Name == null : Name.Equals(other.Name)) && (AppId == null ? other.AppId == null : AppId.Equals(other.AppId)) && SourceAppId.Equals(other.SourceAppId) && TargetAppId.Equals(other.TargetAppId) && PublishTime.Equals(other.PublishTime) && Published.Equals(other.Published) && (Description == null ? other.Description == null : Description.Equals(other.Description)) && FileSize.Equals(other.FileSize) && LastReloadTime.Equals(other.LastReloadTime) && (Thumbnail == null ? other.Thumbnail == null : Thumbnail.Equals(other.Thumbnail)) && (SavedInProductVersion == null ? other.SavedInProductVersion == null : SavedInProductVersion.Equals(other.SavedInProductVersion)) && (MigrationHash == null ? other.MigrationHash == null : MigrationHash.Equals(other.MigrationHash)) && (DynamicColor == null ? other.DynamicColor == null : DynamicColor.Equals(other.DynamicColor)) && AvailabilityStatus.Equals(other.AvailabilityStatus);
        }

        /// <summary>
        /// Multiplication binds tighter than XOR, so each member's hash is multiplied by 397 on its
        /// own and then XORed into the unmultiplied base hash. For example, Published true hashes
        /// to 1 and adds 397, while false adds 0. A null string adds 0. The members used here match
        /// those used in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ (Name != null ? Name.GetHashCode() : 0) * 397 ^ (AppId != null ? AppId.GetHashCode() : 0) * 397 ^ SourceAppId.GetHashCode() * 397 ^ TargetAppId.GetHashCode() * 397 ^ PublishTime.GetHashCode() * 397 ^ Published.GetHashCode() * 397 ^ (Description != null ? Description.GetHashCode() : 0) * 397 ^ FileSize.GetHashCode() * 397 ^ LastReloadTime.GetHashCode() * 397 ^ (Thumbnail != null ? Thumbnail.GetHashCode() : 0) * 397 ^ (SavedInProductVersion != null ? SavedInProductVersion.GetHashCode() : 0) * 397 ^ (MigrationHash != null ? MigrationHash.GetHashCode() : 0) * 397 ^ (DynamicColor != null ? DynamicColor.GetHashCode() : 0) * 397 ^ AvailabilityStatus.GetHashCode() * 397;
        }
    }

    /// <summary>
    /// AppContent carries an App together with its static-content references, an upload size limit,
    /// an extension white list and the remaining library space.
    /// </summary>
    [DataContract]
    public class AppContent : AbstractRepositoryObject, IProxyModelObject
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

        /// <summary>
        /// App is not created by the constructor, so it stays null until it is set, and it is not
        /// part of Equals.
        /// </summary>
        [DataMember(Name = "app")]
        public App App { get; set; }

        [DataMember(Name = "references")]
        public List<StaticContentReference> References { get; set; }

        [InCondensed]
        [DataMember(Name = "maxFileSize")]
        public long MaxFileSize { get; set; }

        /// <summary>
        /// WhiteList, like App, is null after construction and is not compared.
        /// </summary>
        [DataMember(Name = "whiteList")]
        public FileExtensionWhiteList WhiteList { get; set; }

        [InCondensed]
        [DataMember(Name = "remainingLibrarySpace")]
        public long RemainingLibrarySpace { get; set; }

        /// <summary>
        /// Only the audit members and References are initialized. MaxFileSize and
        /// RemainingLibrarySpace start at 0.
        /// </summary>
        public AppContent()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            References = new List<StaticContentReference>();
        }
        
        /// <summary>
        /// Besides base.Equals, only the two long members are compared. References, WhiteList and
        /// App can differ while the objects still count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as AppContent;
            if (other == null) return false;
            return base.Equals(other) && MaxFileSize.Equals(other.MaxFileSize) && RemainingLibrarySpace.Equals(other.RemainingLibrarySpace);
        }

        /// <summary>
        /// For a non-negative long below 2^31, GetHashCode returns the value itself. For example,
        /// MaxFileSize 1000 contributes 1000 * 397 = 397000 before the XOR.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ MaxFileSize.GetHashCode() * 397 ^ RemainingLibrarySpace.GetHashCode() * 397;
        }
    }
}
