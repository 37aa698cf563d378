/*
 * Holds one app internal record, which is shaped like AppDataSegment but also carries an engine
 * object type and a plain string of attributes. The DataMember names set the serialized keys. The
 * constructor leaves no string null and sets Size to -1, and Equals and GetHashCode cover the same
 * seven fields on top of the base class result.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// App is serialized but takes no part in equality or hashing, so moving an internal to another
    /// App does not change either result.
    /// </summary>
    [DataContract]
    public class AppInternal : AbstractRepositoryObject, IProxyModelObject, IAppComponent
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

        [DataMember(Name = "engineObjectType")]
        [InCondensed]
        public string EngineObjectType { get; set; }

        /// <summary>
        /// Attributes is a single string, not a collection, so Equals compares it as a whole with
        /// ordinal, case-sensitive matching.
        /// </summary>
        [DataMember(Name="attributes")]
        public string Attributes { get; set; }

        [DataMember(Name = "app")]
        public App App { get; set; }

        [DataMember(Name = "appInternalBlobId")]
        public string AppInternalBlobId { get; set; }

        [DataMember(Name="name")]
        [InCondensed]
        public string Name { get; set; }

        [DataMember(Name = "engineObjectId")]
        [InCondensed]
        public string EngineObjectId { get; set; }

        [DataMember(Name="contentHash")]
        [InCondensed]
        public string ContentHash { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }

        /// <summary>
        /// Sets the defaults so that no string property starts null and unset dates hold
        /// DateTimeUtilities.SQLMinValue.
        /// </summary>
        public AppInternal()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            EngineObjectType = "";
            Attributes = "";
            AppInternalBlobId = "";
            Name = "";
            EngineObjectId = "";
            ContentHash = "";
            // -1 marks an unset Size, which differs from 0 in Equals and gives a different hash
            // term.
            Size = -1;
        }

        public override bool Equals(Object obj)
        {
            AppInternal objAppInternal = obj as AppInternal;
            // Checks run from the base class down to Size and stop at the first mismatch. Two
            // nulls match, but null and "" do not, because the null side only accepts null.
            if ((objAppInternal != null) && base.Equals(objAppInternal))
                if ((EngineObjectType == null ? objAppInternal.EngineObjectType == null : EngineObjectType.Equals(objAppInternal.EngineObjectType)))
                    if ((Attributes == null ? objAppInternal.Attributes == null : Attributes.Equals(objAppInternal.Attributes)))
                        if ((AppInternalBlobId == null ? objAppInternal.AppInternalBlobId == null : AppInternalBlobId.Equals(objAppInternal.AppInternalBlobId)))
                            if ((Name == null ? objAppInternal.Name == null : Name.Equals(objAppInternal.Name)))
                                if ((EngineObjectId == null ? objAppInternal.EngineObjectId == null : EngineObjectId.Equals(objAppInternal.EngineObjectId)))
                                    if ((ContentHash == null ? objAppInternal.ContentHash == null : ContentHash.Equals(objAppInternal.ContentHash)))
                                        if ((Size.Equals(objAppInternal.Size)))
                                            return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Each field hash is multiplied by 397 before the XOR, and nulls add 0. Overflow in
            // the multiplication wraps under C#'s default unchecked context instead of throwing.
            // This list must track the fields in Equals.
            return base.GetHashCode()
                ^ (EngineObjectType != null ? EngineObjectType.GetHashCode() : 0) * 397
                ^ (Attributes != null ? Attributes.GetHashCode() : 0) * 397
                ^ (AppInternalBlobId != null ? AppInternalBlobId.GetHashCode() : 0) * 397
                ^ (Name != null ? Name.GetHashCode() : 0) * 397
                ^ (EngineObjectId != null ? EngineObjectId.GetHashCode() : 0) * 397
                ^ (ContentHash != null ? ContentHash.GetHashCode() : 0) * 397
                ^ Size.GetHashCode() * 397
                ;
        }
    }
}
