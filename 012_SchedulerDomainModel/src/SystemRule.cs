/*
 * Defines a serializable rule record. It holds category, subcategory, type and name labels, the
 * rule text, a resource filter, an Actions number, a comment, a disabled flag, a rule context, a
 * seed id, a version and tags. The constructor sets every string to empty except Type, which
 * starts as "Custom", and sets RuleContext to BothGarvovexSenseAndQMC. Equals and GetHashCode
 * cover every scalar field after the base class check but leave out Tags. Both methods must change
 * together when a field is added, or equal rules could hash differently.
 */
using Scheduler.Domain.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "SystemRule", FullName = "SystemRule")]
    public class SystemRule : AbstractRepositoryObject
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

        [InCondensed]
        [DataMember(Name = "category")]
        public string Category { get; set; }

        [InCondensed]
        [DataMember(Name = "subcategory")]
        public string Subcategory { get; set; }

        [InCondensed]
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "rule")]
        public string Rule { get; set; }

        [InCondensed]
        [DataMember(Name = "resourceFilter")]
        public string ResourceFilter { get; set; }

        [InCondensed]
        [DataMember(Name = "actions")]
        public Int64 Actions { get; set; }

        [InCondensed]
        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        [InCondensed]
        [DataMember(Name = "disabled")]
        public bool Disabled { get; set; }

        /// <summary>
        /// RuleContext takes part in equality, so the same rule text under a different context is
        /// treated as a different rule.
        /// </summary>
        [DataMember(Name = "ruleContext")]
        public RuleContextEnum RuleContext { get; set; }

        [DataMember(Name = "seedId")]
        public Guid SeedId { get; set; }

        [DataMember(Name = "version")]
        public int Version { get; set; }

		/// <summary>
		/// Tags is serialized but ignored by Equals and GetHashCode.
		/// </summary>
		[DataMember(Name = "tags")]
		public List<Tag> Tags { get; set; }

        public SystemRule()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.Category = "";
            this.Subcategory = "";
            // Type is the only string with a non-empty default, so a new rule compares unequal to
            // one whose Type was set to empty or null.
            this.Type = "Custom";
            this.Name = "";
            this.Rule = "";
            this.ResourceFilter = "";
            this.Actions = 0;
            this.Comment = "";
            this.Disabled = false;
            this.RuleContext = RuleContextEnum.BothGarvovexSenseAndQMC;
            this.SeedId = new Guid();
            this.Version = 0;
			this.Tags = new List<Tag>();
        }

        /// <summary>
        /// Strings compare ordinally and case-sensitively, so "Custom" and "custom" count as
        /// different types. Two nulls still match.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as SystemRule;

            return other != null &&
                            base.Equals(other) &&
                            (Category == null ? other.Category == null : Category.Equals(other.Category)) &&
                            (Subcategory == null ? other.Subcategory == null : Subcategory.Equals(other.Subcategory)) &&
                            (Type == null ? other.Type == null : Type.Equals(other.Type)) &&
                            (Name == null ? other.Name == null : Name.Equals(other.Name)) &&
                            (Rule == null ? other.Rule == null : Rule.Equals(other.Rule)) &&
                            (ResourceFilter == null ? other.ResourceFilter == null : ResourceFilter.Equals(other.ResourceFilter)) &&
                            Actions.Equals(other.Actions) &&
                            (Comment == null ? other.Comment == null : Comment.Equals(other.Comment)) &&
                            Disabled.Equals(other.Disabled) &&
                            RuleContext.Equals(other.RuleContext) &&
                            SeedId.Equals(other.SeedId) &&
                            Version.Equals(other.Version);
        }

        /// <summary>
        /// For example, with Disabled true and Version 2, those two steps XOR in 1*397 = 397 and
        /// 2*397 = 794. A false flag or a zero version contributes 0 and leaves the result
        /// unchanged. unchecked lets large products wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = base.GetHashCode();
                result = result ^ (Category != null ? Category.GetHashCode() : 0) * 397;
                result = result ^ (Subcategory != null ? Subcategory.GetHashCode() : 0) * 397;
                result = result ^ (Type != null ? Type.GetHashCode() : 0) * 397;
                result = result ^ (Name != null ? Name.GetHashCode() : 0) * 397;
                result = result ^ (Rule != null ? Rule.GetHashCode() : 0) * 397;
                result = result ^ (ResourceFilter != null ? ResourceFilter.GetHashCode() : 0) * 397;
                result = result ^ Actions.GetHashCode() * 397;
                result = result ^ (Comment != null ? Comment.GetHashCode() : 0) * 397;
                result = result ^ Disabled.GetHashCode() * 397;
                result = result ^ RuleContext.GetHashCode() * 397;
                result = result ^ SeedId.GetHashCode() * 397;
                result = result ^ Version.GetHashCode() * 397;

                return result;
            }
        }
    }
}
