/*
 * Holds one app object record with its publish and approval state, its tags, its source and draft
 * content strings and its content identifiers, serialized under the DataMember names. The
 * constructor sets every string to empty, every date to DateTimeUtilities.SQLMinValue, both flags
 * to false, Tags to a new empty list and Size to -1. Equals compares the scalar and string fields
 * after the base class check, and GetHashCode folds in the same fields, so equal objects hash
 * alike. Owner, Tags and App travel with the object but do not affect equality.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Owner, Tags and App are serialized but are absent from Equals and GetHashCode, so two
    /// objects that differ only in tags or owner compare equal and hash the same.
    /// </summary>
    [DataContract]
    public class AppObject : AbstractRepositoryObject, IProxyModelObject, IAppComponent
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
        
        [DataMember(Name = "engineObjectType")]
        [InCondensed]
        public string EngineObjectType { get; set; }

        [DataMember(Name = "description")]
        [InCondensed]
        public string Description { get; set; }

        [DataMember(Name = "attributes")]
        public string Attributes { get; set; }

        [DataMember(Name="objectType")]
        [InCondensed]
        public string ObjectType { get; set; }
        
        [DataMember(Name = "publishTime")]
        [InCondensed]
        public DateTime PublishTime { get; set; }

        [DataMember(Name = "published")]
        [InCondensed]
        public bool Published { get; set; }

        [DataMember(Name = "approved")]
        public bool Approved { get; set; }

        /// <summary>
        /// The constructor starts Tags as an empty list, so callers can add to it without a null
        /// check. Its contents never affect equality.
        /// </summary>
        [DataMember(Name="tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        /// SourceObject and DraftObject are plain strings compared whole, ordinally and
        /// case-sensitively, in Equals.
        /// </summary>
        [DataMember(Name = "sourceObject")]
        public string SourceObject { get; set; }

        [DataMember(Name = "draftObject")]
        public string DraftObject { get; set; }

        [DataMember(Name = "name")]
        [InCondensed]
        public string Name { get; set; }

        [DataMember(Name = "app")]
        public App App { get; set; }

        [DataMember(Name = "appObjectBlobId")]
        public string AppObjectBlobId { get; set; }

        [DataMember(Name = "engineObjectId")]
        [InCondensed]
        public string EngineObjectId { get; set; }

        [DataMember(Name="contentHash")]
        [InCondensed]
        public string ContentHash { get; set; }

        [DataMember(Name="size")]
        public long Size { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public AppObject()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            EngineObjectType = "";
            Description = "";
            Attributes = "";
            ObjectType = "";
            // An unset PublishTime holds the same SQLMinValue as the created and modified dates,
            // not DateTime.MinValue.
            PublishTime = DateTimeUtilities.SQLMinValue;
            Published = false;
            Approved = false;
            Tags = new List<Tag>();
            SourceObject = "";
            DraftObject = "";
            Name = "";
            AppObjectBlobId = "";
            EngineObjectId = "";
            ContentHash = "";
            // -1 marks Size as unset, which Equals tells apart from a real size of 0.
            Size = -1;
        }

        public override bool Equals(Object obj)
        {
            AppObject objAppObject = obj as AppObject;
            // The chain runs from the base class through the strings, dates, flags and Size, and
            // returns false at the first mismatch. A string pair matches only when both are null
            // or String.Equals holds, so null and "" differ. The DateTime and bool fields use
            // their value-type Equals.
            if ((objAppObject != null) && base.Equals(objAppObject))
                if ((EngineObjectType == null ? objAppObject.EngineObjectType == null : EngineObjectType.Equals(objAppObject.EngineObjectType)))
                    if ((Description == null ? objAppObject.Description == null : Description.Equals(objAppObject.Description)))
                        if ((Attributes == null ? objAppObject.Attributes == null : Attributes.Equals(objAppObject.Attributes)))
                            if ((ObjectType == null ? objAppObject.ObjectType == null : ObjectType.Equals(objAppObject.ObjectType)))
                                if ((PublishTime.Equals(objAppObject.PublishTime)))
                                    if ((Published.Equals(objAppObject.Published)))
                                        if ((Approved.Equals(objAppObject.Approved)))
                                            if ((SourceObject == null ? objAppObject.SourceObject == null : SourceObject.Equals(objAppObject.SourceObject)))
                                                if ((DraftObject == null ? objAppObject.DraftObject == null : DraftObject.Equals(objAppObject.DraftObject)))
                                                    if ((Name == null ? objAppObject.Name == null : Name.Equals(objAppObject.Name)))
                                                        if ((AppObjectBlobId == null ? objAppObject.AppObjectBlobId == null : AppObjectBlobId.Equals(objAppObject.AppObjectBlobId)))
                                                            if ((Name == null ? objAppObject.Name == null : Name.Equals(objAppObject.Name)))
                                                                if ((EngineObjectId == null ? objAppObject.EngineObjectId == null : EngineObjectId.Equals(objAppObject.EngineObjectId)))
                                                                    if ((ContentHash == null ? objAppObject.ContentHash == null : ContentHash.Equals(objAppObject.ContentHash)))
                                                                        if ((Size.Equals(objAppObject.Size)))
                                                                            return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Each term is the field hash times 397 XORed into the running value, and nulls count
            // as 0. For the flags, bool hashes to 1 for true and 0 for false, so Published set to
            // true adds 397 and false adds 0. Fields added to Equals belong here as well.
            return base.GetHashCode()
                ^ (EngineObjectType != null ? EngineObjectType.GetHashCode() : 0) * 397
                ^ (Description != null ? Description.GetHashCode() : 0) * 397
                ^ (Attributes != null ? Attributes.GetHashCode() : 0) * 397
                ^ (ObjectType != null ? ObjectType.GetHashCode() : 0) * 397
                ^ PublishTime.GetHashCode() * 397
                ^ Published.GetHashCode() * 397
                ^ Approved.GetHashCode() * 397
                ^ (SourceObject != null ? SourceObject.GetHashCode() : 0) * 397
                ^ (DraftObject != null ? DraftObject.GetHashCode() : 0) * 397
                ^ (Name != null ? Name.GetHashCode() : 0) * 397
                ^ (AppObjectBlobId != null ? AppObjectBlobId.GetHashCode() : 0) * 397
                ^ (Name != null ? Name.GetHashCode() : 0) * 397
                ^ (EngineObjectId != null ? EngineObjectId.GetHashCode() : 0) * 397
                ^ (ContentHash != null ? ContentHash.GetHashCode() : 0) * 397
                ^ Size.GetHashCode() * 397
                ;
        }
    }
}
