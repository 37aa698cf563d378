/*
 * Holds one app data segment record as a data contract, and each DataMember name sets the key the
 * field is serialized under, such as "id" or "contentHash". The constructor fills every string
 * with an empty value and sets Size to -1. Equals and GetHashCode read the same six fields after
 * the base class check, so objects that compare equal also hash alike.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Owner and App are serialized but are left out of both Equals and GetHashCode, so two
    /// segments that differ only in those still compare equal.
    /// </summary>
    [DataContract]
    public class AppDataSegment : AbstractRepositoryObject, IProxyModelObject, IAppComponent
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
        [DataMember(Name = "owner")]
        public User Owner { get; set; }
        [DataMember(Name = "metaDataObject")]
        [InCondensed]
        public string MetaDataObject { get; set; }
        [DataMember(Name = "appDataSegmentBlobId")]
        public string AppDataSegmentBlobId { get; set; }
        [DataMember(Name = "name")]
        [InCondensed]
        public string Name { get; set; }
        [DataMember(Name = "engineObjectId")]
        [InCondensed]
        public string EngineObjectId { get; set; }
        [DataMember(Name = "app")]
        public App App { get; set; }
        [DataMember(Name = "contentHash")]
        [InCondensed]
        public string ContentHash { get; set; }
        [DataMember(Name = "size")]
        public long Size { get; set; }

        /// <summary>
        /// Gives every string property a non-null empty value, so Equals and GetHashCode on a fresh
        /// object take the non-null branch.
        /// </summary>
        public AppDataSegment()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            MetaDataObject = "";
            AppDataSegmentBlobId = "";
            Name = "";
            EngineObjectId = "";
            ContentHash = "";
            // Starting at -1 rather than 0 keeps an unset Size apart from a zero Size in Equals.
            Size = -1;
        }

        public override bool Equals(Object obj)
        {
            AppDataSegment objAppDataSegment = obj as AppDataSegment;
            // Each nested if must pass in turn, and the first mismatch drops through to false. A
            // string pair counts as equal when both are null or String.Equals holds, which is
            // ordinal and case-sensitive, so "a" and "A" differ and null differs from "".
            if ((objAppDataSegment != null) && base.Equals(objAppDataSegment))
                if ((MetaDataObject == null ? objAppDataSegment.MetaDataObject == null : MetaDataObject.Equals(objAppDataSegment.MetaDataObject)))
                    if ((AppDataSegmentBlobId == null ? objAppDataSegment.AppDataSegmentBlobId == null : AppDataSegmentBlobId.Equals(objAppDataSegment.AppDataSegmentBlobId)))
                        if ((Name == null ? objAppDataSegment.Name == null : Name.Equals(objAppDataSegment.Name)))
                            if ((EngineObjectId == null ? objAppDataSegment.EngineObjectId == null : EngineObjectId.Equals(objAppDataSegment.EngineObjectId)))
                                if ((ContentHash == null ? objAppDataSegment.ContentHash == null : ContentHash.Equals(objAppDataSegment.ContentHash)))
                                    if ((Size.Equals(objAppDataSegment.Size)))
                                        return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than ^, so each field hash is scaled by 397 and then
            // XORed in, with a null string adding 0. A field added to Equals must also be added
            // here, or equal objects could hash differently.
            return base.GetHashCode()
                ^ (MetaDataObject != null ? MetaDataObject.GetHashCode() : 0) * 397
                ^ (AppDataSegmentBlobId != null ? AppDataSegmentBlobId.GetHashCode() : 0) * 397
                ^ (Name != null ? Name.GetHashCode() : 0) * 397
                ^ (EngineObjectId != null ? EngineObjectId.GetHashCode() : 0) * 397
                ^ (ContentHash != null ? ContentHash.GetHashCode() : 0) * 397
                ^ Size.GetHashCode() * 397
                ;
        }
    }
}
