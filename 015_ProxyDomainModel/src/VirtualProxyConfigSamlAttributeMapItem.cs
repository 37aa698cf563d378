namespace Proxy.Domain.Model
{
	using Garvovex.Sense.ExtendedFramework;
	using Garvovex.Sense.ExtendedFramework.Attributes;
	using System.Runtime.Serialization;

	/// <summary>
	/// VirtualProxyConfigSamlAttributeMapItem
	/// </summary>
	[DataContract]
	public class VirtualProxyConfigSamlAttributeMapItem : AbstractRepositoryObject, IProxyModelObject
	{
		#region properties
	    /// <summary>
        /// Gets or sets ID.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "id")]
        public override System.Guid ID { get; set; }
        /// <summary>
        /// Gets or sets CreatedDate.
        /// </summary>  
	 	[DataMember(Name = "createdDate")]
        public override System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// Gets or sets ModifiedDate.
        /// </summary>  
	 	[DataMember(Name = "modifiedDate")]
        public override System.DateTime ModifiedDate { get; set; }
        /// <summary>
        /// Gets or sets ModifiedByUserName.
        /// </summary>  
	 	[DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }
        /// <summary>
        /// Gets or sets SamlAttribute.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlAttribute")]
        public string SamlAttribute { get; set; }
        /// <summary>
        /// Gets or sets SenseAttribute.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "senseAttribute")]
        public string SenseAttribute { get; set; }
        /// <summary>
        /// Gets or sets IsMandatory.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "isMandatory")]
        public bool IsMandatory { get; set; }
	    
		#endregion

		#region constructor
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public VirtualProxyConfigSamlAttributeMapItem()
		{
			// Like the parent config, a new item starts with the empty Guid and SQL-minimum dates
			// until the repository assigns real values. DataContractSerializer skips this
			// constructor, so these defaults do not apply on deserialization.
			this.ID = new System.Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
			this.SamlAttribute = "";
			this.SenseAttribute = "";
			// Mapped attributes are optional unless marked otherwise.
			this.IsMandatory = false;
		}
		#endregion

		#region equals
		/// <summary>
		/// Determines the equality of two objects of the same type.
		/// </summary>
		/// <param name="obj">Object to compare to</param>
		public override bool Equals(object obj)
		{
			// Non-matching types and null are unequal. The base repository fields are checked
			// before SamlAttribute, SenseAttribute and IsMandatory.
			var compareTo = obj as VirtualProxyConfigSamlAttributeMapItem;
			if (compareTo == null)
			{
				return false;
			}
			if (!Equals((AbstractRepositoryObject)compareTo)) return false;
			// SamlAttribute: Type = System.String,  Property 
			if (ReferenceEquals(this.SamlAttribute, null) ? !ReferenceEquals(compareTo.SamlAttribute, null) : !this.SamlAttribute.Equals(compareTo.SamlAttribute)) 
			{
				return false;
			}
			// SenseAttribute: Type = System.String,  Property 
			if (ReferenceEquals(this.SenseAttribute, null) ? !ReferenceEquals(compareTo.SenseAttribute, null) : !this.SenseAttribute.Equals(compareTo.SenseAttribute)) 
			{
				return false;
			}
			// IsMandatory: Type = System.Boolean,  Property 
			if (!this.IsMandatory.Equals(compareTo.IsMandatory)) 
			{
				return false;
			}
			return true;
		}
		#endregion

		#region GetHashCode
		/// <summary>
		/// Returns a hash code for this object.
		/// </summary>
		/// <returns>A hash code for the current object.</returns>
		public override int GetHashCode()
        {
            // Uses the same fields as Equals. Every term is scaled by 397 and XORed, so if
            // SamlAttribute and SenseAttribute hold the same string, their terms cancel to 0.
            // IsMandatory adds 397 when true and 0 when false.
            return base.GetHashCode() // Object type: Proxy.Domain.Model.AbstractRepositoryObject
					 	^ ( SamlAttribute != null ? SamlAttribute.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SenseAttribute != null ? SenseAttribute.GetHashCode() : 0 ) * 397 //System.String
					 	^ IsMandatory.GetHashCode() * 397 //System.Boolean
;
        }
		#endregion

		#region implicit
		#endregion
	}
}
