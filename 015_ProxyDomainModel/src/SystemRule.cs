using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Serializable access rule record. Every string starts non-null, and Type defaults to
    /// "Custom".
    /// </summary>
    [DataContract]
    public class SystemRule
        : AbstractRepositoryObject
        , IProxyModelObject
    {
        /// <summary>
        ///     Gets or sets ID.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        /// <summary>
        ///     Gets or sets CreatedDate.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        /// <summary>
        ///     Gets or sets ModifiedDate.
        /// </summary>
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        /// <summary>
        ///     Gets or sets ModifiedByUserName.
        /// </summary>
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        /// <summary>
        ///     Gets or sets Category.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "category")]
        public string Category { get; set; }

        /// <summary>
        ///     Gets or sets Subcategory.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "subcategory")]
        public string Subcategory { get; set; }

        /// <summary>
        ///     Gets or sets Type.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        ///     Gets or sets Name.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets Rule.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "rule")]
        public string Rule { get; set; }

        /// <summary>
        ///     Gets or sets ResourceFilter.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "resourceFilter")]
        public string ResourceFilter { get; set; }

        /// <summary>
        ///     Gets or sets Actions.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "actions")]
        public long Actions { get; set; }

        /// <summary>
        ///     Gets or sets Comment.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        /// <summary>
        ///     Gets or sets Disabled.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "disabled")]
        public bool Disabled { get; set; }

        /// <summary>
        ///     Gets or sets RuleContext.
        /// </summary>
        [DataMember(Name = "ruleContext")]
        public RuleContextEnum RuleContext { get; set; }
        
        /// <summary>
        ///     Gets or sets SeedId.
        /// </summary>
        [DataMember(Name = "seedId")]
        public Guid SeedId { get; set; }
        
        /// <summary>
        ///     Gets or sets Version.
        /// </summary>
        [DataMember(Name = "version")]
        public int Version { get; set; }
        
        /// <summary>
        ///     Gets or sets Tags.
        /// </summary>
        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        ///     Noargs constructor.
        /// </summary>
        public SystemRule()
        {
            
            // ID and SeedId both start as the empty Guid until they are assigned.
            ID = new Guid();
            // The SQL minimum date keeps the default within the storage date range.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            
            Category = "";
            Subcategory = "";
            // A rule created without an explicit type is "Custom". Type takes part in Equals, so a
            // default rule differs from one whose type is blank.
            Type = "Custom";
            Name = "";
            Rule = "";
            ResourceFilter = "";
            // Actions is a long, and 0 grants no action.
            Actions = 0;
            Comment = "";
            Disabled = false;
            // A new rule applies in both contexts unless RuleContext is narrowed.
            RuleContext = RuleContextEnum.BothGarvovexSenseAndQMC;
            SeedId = new Guid();
            Version = 0;
            // The tag list starts empty, so callers can add to it without a null check.
            Tags = new List<Tag>();
        }

        /// <summary>
        ///     Comparison.
        /// </summary>
        /// <param name="obj">
        ///     Object to compare
        /// </param>
        /// <returns>
        ///     Whether the objects are equal
        /// </returns>
        public override Boolean Equals(Object obj)
        {
            // A null argument or a non-SystemRule argument makes Equals return false.
            SystemRule other = obj as SystemRule;

            // Every scalar and string field must match. The strings compare ordinally, with null
            // equal only to null.
            return (other != null)
                         && base.Equals(other)
                         && (Category == null ? other.Category == null : Category.Equals(other.Category))
                         && (Subcategory == null ? other.Subcategory == null : Subcategory.Equals(other.Subcategory))
                         && (Type == null ? other.Type == null : Type.Equals(other.Type))
                         && (Name == null ? other.Name == null : Name.Equals(other.Name))
                         && (Rule == null ? other.Rule == null : Rule.Equals(other.Rule))
                         && (ResourceFilter == null ? other.ResourceFilter == null : ResourceFilter.Equals(other.ResourceFilter))
                         && Actions.Equals(other.Actions)
                         && (Comment == null ? other.Comment == null : Comment.Equals(other.Comment))
                         && Disabled.Equals(other.Disabled)
                         && RuleContext.Equals(other.RuleContext)
                         && SeedId.Equals(other.SeedId)
                         && Version.Equals(other.Version);
        }

        /// <summary>
        ///     Hash code.
        /// </summary>
        /// <returns>
        ///     Hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // Each field used in Equals also appears here, so equal rules hash alike. Products by
            // 397 wrap on overflow in the default unchecked context.
            return base.GetHashCode()
                 ^ (Category != null ? Category.GetHashCode() : 0) * 397
                 ^ (Subcategory != null ? Subcategory.GetHashCode() : 0) * 397
                 ^ (Type != null ? Type.GetHashCode() : 0) * 397
                 ^ (Name != null ? Name.GetHashCode() : 0) * 397
                 ^ (Rule != null ? Rule.GetHashCode() : 0) * 397
                 ^ (ResourceFilter != null ? ResourceFilter.GetHashCode() : 0) * 397
                 ^ Actions.GetHashCode() * 397
                 ^ (Comment != null ? Comment.GetHashCode() : 0) * 397
                 ^ Disabled.GetHashCode() * 397
                 ^ RuleContext.GetHashCode() * 397
                 ^ SeedId.GetHashCode() * 397
                 ^ Version.GetHashCode() * 397;
        }
    }
}
