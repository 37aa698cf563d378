namespace Proxy.Domain.Model
{
	using Garvovex.Sense.ExtendedFramework;
	using Garvovex.Sense.ExtendedFramework.Attributes;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	/// <summary>
	/// VirtualProxyConfig
	/// </summary>
	[DataContract]
	public class VirtualProxyConfig : AbstractRepositoryObject, IProxyModelObject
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
        /// Gets or sets CustomProperties.
        /// </summary>  
	 	[DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }
        /// <summary>
        /// Gets or sets Prefix.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "prefix")]
        public string Prefix { get; set; }
        /// <summary>
        /// Gets or sets Description.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "description")]
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets AuthenticationModuleRedirectUri.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "authenticationModuleRedirectUri")]
        public string AuthenticationModuleRedirectUri { get; set; }
        /// <summary>
        /// Gets or sets SessionModuleBaseUri.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "sessionModuleBaseUri")]
        public string SessionModuleBaseUri { get; set; }
        /// <summary>
        /// Gets or sets LoadBalancingModuleBaseUri.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "loadBalancingModuleBaseUri")]
        public string LoadBalancingModuleBaseUri { get; set; }
        /// <summary>
        /// Gets or sets UseStickyLoadBalancing.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "useStickyLoadBalancing")]
        public bool UseStickyLoadBalancing { get; set; }
        /// <summary>
        /// Gets or sets LoadBalancingServerNodes.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "loadBalancingServerNodes")]
        public List<ServerNodeConfiguration> LoadBalancingServerNodes { get; set; }
        /// <summary>
        /// Gets or sets AuthenticationMethod.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "authenticationMethod")]
        public AuthenticationMethodEnum AuthenticationMethod { get; set; }
        /// <summary>
        /// Gets or sets HeaderAuthenticationMode.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "headerAuthenticationMode")]
        public HeaderAuthenticationModeEnum HeaderAuthenticationMode { get; set; }
        /// <summary>
        /// Gets or sets HeaderAuthenticationHeaderName.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "headerAuthenticationHeaderName")]
        public string HeaderAuthenticationHeaderName { get; set; }
        /// <summary>
        /// Gets or sets HeaderAuthenticationStaticUserDirectory.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "headerAuthenticationStaticUserDirectory")]
        public string HeaderAuthenticationStaticUserDirectory { get; set; }
        /// <summary>
        /// Gets or sets HeaderAuthenticationDynamicUserDirectory.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "headerAuthenticationDynamicUserDirectory")]
        public string HeaderAuthenticationDynamicUserDirectory { get; set; }
        /// <summary>
        /// Gets or sets AnonymousAccessMode.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "anonymousAccessMode")]
        public AnonymousAccessModeEnum AnonymousAccessMode { get; set; }
        /// <summary>
        /// Gets or sets WindowsAuthenticationEnabledDevicePattern.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "windowsAuthenticationEnabledDevicePattern")]
        public string WindowsAuthenticationEnabledDevicePattern { get; set; }
        /// <summary>
        /// Gets or sets SessionCookieHeaderName.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "sessionCookieHeaderName")]
        public string SessionCookieHeaderName { get; set; }
        /// <summary>
        /// Gets or sets SessionCookieDomain.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "sessionCookieDomain")]
        public string SessionCookieDomain { get; set; }
        /// <summary>
        /// Gets or sets HasSecureAttributeHttps.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "hasSecureAttributeHttps")]
        public bool HasSecureAttributeHttps { get; set; }
        /// <summary>
        /// Gets or sets SameSiteAttributeHttps.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "sameSiteAttributeHttps")]
        public SameSiteAttributeHttpsEnum SameSiteAttributeHttps { get; set; }
        /// <summary>
        /// Gets or sets HasSecureAttributeHttp.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "hasSecureAttributeHttp")]
        public bool HasSecureAttributeHttp { get; set; }
        /// <summary>
        /// Gets or sets SameSiteAttributeHttp.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "sameSiteAttributeHttp")]
        public SameSiteAttributeHttpsEnum SameSiteAttributeHttp { get; set; }
        /// <summary>
        /// Gets or sets AdditionalResponseHeaders.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "additionalResponseHeaders")]
        public string AdditionalResponseHeaders { get; set; }
        /// <summary>
        /// Gets or sets SessionInactivityTimeout.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "sessionInactivityTimeout")]
        public int SessionInactivityTimeout { get; set; }
        /// <summary>
        /// Gets or sets ExtendedSecurityEnvironment.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "extendedSecurityEnvironment")]
        public bool ExtendedSecurityEnvironment { get; set; }
        /// <summary>
        /// Gets or sets WebsocketCrossOriginWhiteList.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "websocketCrossOriginWhiteList")]
        public string[] WebsocketCrossOriginWhiteList { get; set; }
        /// <summary>
        /// Gets or sets DefaultVirtualProxy.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "defaultVirtualProxy")]
        public bool DefaultVirtualProxy { get; set; }
        /// <summary>
        /// Gets or sets Tags.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }
        /// <summary>
        /// Gets or sets SamlMetadataIdP.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlMetadataIdP")]
        public string SamlMetadataIdP { get; set; }
        /// <summary>
        /// Gets or sets SamlHostUri.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlHostUri")]
        public string SamlHostUri { get; set; }
        /// <summary>
        /// Gets or sets SamlEntityId.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlEntityId")]
        public string SamlEntityId { get; set; }
        /// <summary>
        /// Gets or sets SamlAttributeUserId.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlAttributeUserId")]
        public string SamlAttributeUserId { get; set; }
        /// <summary>
        /// Gets or sets SamlAttributeUserDirectory.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlAttributeUserDirectory")]
        public string SamlAttributeUserDirectory { get; set; }
        /// <summary>
        /// Gets or sets SamlAttributeSigningAlgorithm.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlAttributeSigningAlgorithm")]
        public SamlAttributeSigningAlgorithmEnum SamlAttributeSigningAlgorithm { get; set; }
        /// <summary>
        /// Gets or sets SamlAttributeMap.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlAttributeMap")]
        public List<VirtualProxyConfigSamlAttributeMapItem> SamlAttributeMap { get; set; }
        /// <summary>
        /// Gets or sets JwtAttributeUserId.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "jwtAttributeUserId")]
        public string JwtAttributeUserId { get; set; }
        /// <summary>
        /// Gets or sets JwtAttributeUserDirectory.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "jwtAttributeUserDirectory")]
        public string JwtAttributeUserDirectory { get; set; }
        /// <summary>
        /// Gets or sets JwtAudience.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "jwtAudience")]
        public string JwtAudience { get; set; }
        /// <summary>
        /// Gets or sets JwtPublicKeyCertificate.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "jwtPublicKeyCertificate")]
        public string JwtPublicKeyCertificate { get; set; }
        /// <summary>
        /// Gets or sets JwtAttributeMap.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "jwtAttributeMap")]
        public List<VirtualProxyConfigJwtAttributeMapItem> JwtAttributeMap { get; set; }
        /// <summary>
        /// Gets or sets MagicLinkHostUri.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "magicLinkHostUri")]
        public string MagicLinkHostUri { get; set; }
        /// <summary>
        /// Gets or sets MagicLinkFriendlyName.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "magicLinkFriendlyName")]
        public string MagicLinkFriendlyName { get; set; }
        /// <summary>
        /// Gets or sets SamlSlo.
        /// </summary>  
		[InCondensed]
	 	[DataMember(Name = "samlSlo")]
        public bool SamlSlo { get; set; }
	    
		#endregion

		#region constructor
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public VirtualProxyConfig()
		{
			// new System.Guid() gives the empty Guid, not a fresh one as Guid.NewGuid() would.
			// Every default-constructed instance starts with the same ID, so the identity is meant
			// to be assigned later. When DataContractSerializer deserializes, it does not run this
			// constructor, so none of these defaults apply to a deserialized object.
			this.ID = new System.Guid();
            // Both dates start at the same SQL-compatible minimum rather than DateTime.MinValue,
            // so a fresh object can be stored before real timestamps are set.
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
			// Collections start empty rather than null, so callers can add items or enumerate them
			// without a null check on a newly built object.
			this.CustomProperties = new List<CustomPropertyValue>();
			this.Prefix = "";
			this.Description = "";
			this.AuthenticationModuleRedirectUri = "";
			this.SessionModuleBaseUri = "";
			this.LoadBalancingModuleBaseUri = "";
			this.UseStickyLoadBalancing = false;
			this.LoadBalancingServerNodes = new List<ServerNodeConfiguration>();
			// Ticket authentication is the default. The header, SAML, JWT and magic link settings
			// below only carry empty values until another method is chosen.
			this.AuthenticationMethod = AuthenticationMethodEnum.Ticket;
			this.HeaderAuthenticationMode = HeaderAuthenticationModeEnum.NotAllowed;
			this.HeaderAuthenticationHeaderName = "";
			this.HeaderAuthenticationStaticUserDirectory = "";
			this.HeaderAuthenticationDynamicUserDirectory = "";
			this.AnonymousAccessMode = AnonymousAccessModeEnum.NoAnonymousUser;
			// This is the one string setting with a non-empty default, besides the session cookie
			// name on the next line. Changing it alters equality and hashing against stored
			// objects that still hold the old value.
			this.WindowsAuthenticationEnabledDevicePattern = "Windows";
			// Default name of the session cookie. Two configs that differ only in this name
			// compare unequal.
			this.SessionCookieHeaderName = "X-Garvovex-Session";
			this.SessionCookieDomain = "";
			// On HTTPS the secure attribute is on and SameSite is Lax by default. On HTTP the
			// secure attribute is off and no SameSite attribute is set. The HTTP setting reuses
			// the Https-named enum type.
			this.HasSecureAttributeHttps = true;
			this.SameSiteAttributeHttps = SameSiteAttributeHttpsEnum.Lax;
			this.HasSecureAttributeHttp = false;
			this.SameSiteAttributeHttp = SameSiteAttributeHttpsEnum.NoAttribute;
			this.AdditionalResponseHeaders = "";
			// A plain int with no range check here, so zero or negative values are accepted by
			// this model.
			this.SessionInactivityTimeout = 30;
			this.ExtendedSecurityEnvironment = false;
			// An empty array rather than null, matching the empty-list defaults above.
			this.WebsocketCrossOriginWhiteList = new string[]{};
			this.DefaultVirtualProxy = false;
			this.Tags = new List<Tag>();
			this.SamlMetadataIdP = "";
			this.SamlHostUri = "";
			this.SamlEntityId = "";
			this.SamlAttributeUserId = "";
			this.SamlAttributeUserDirectory = "";
			// SHA1 is the default signing algorithm unless it is set explicitly.
			this.SamlAttributeSigningAlgorithm = SamlAttributeSigningAlgorithmEnum.SHA1;
			this.SamlAttributeMap = new List<VirtualProxyConfigSamlAttributeMapItem>();
			this.JwtAttributeUserId = "";
			this.JwtAttributeUserDirectory = "";
			this.JwtAudience = "";
			this.JwtPublicKeyCertificate = "";
			this.JwtAttributeMap = new List<VirtualProxyConfigJwtAttributeMapItem>();
			this.MagicLinkHostUri = "";
			this.MagicLinkFriendlyName = "";
			this.SamlSlo = false;
		}
		#endregion

		#region equals
		/// <summary>
		/// Determines the equality of two objects of the same type.
		/// </summary>
		/// <param name="obj">Object to compare to</param>
		public override bool Equals(object obj)
		{
			// Any object that is not a VirtualProxyConfig, including null, is unequal. A subclass
			// instance passes this cast, so equality is not required to be symmetric across
			// subclasses.
			var compareTo = obj as VirtualProxyConfig;
			if (compareTo == null)
			{
				return false;
			}
			// The shared repository fields are compared first through the AbstractRepositoryObject
			// overload, and this class's own fields only after that.
			if (!Equals((AbstractRepositoryObject)compareTo)) return false;
			// Prefix: Type = System.String,  Property 
			if (ReferenceEquals(this.Prefix, null) ? !ReferenceEquals(compareTo.Prefix, null) : !this.Prefix.Equals(compareTo.Prefix)) 
			{
				return false;
			}
			// Description: Type = System.String,  Property 
			if (ReferenceEquals(this.Description, null) ? !ReferenceEquals(compareTo.Description, null) : !this.Description.Equals(compareTo.Description)) 
			{
				return false;
			}
			// AuthenticationModuleRedirectUri: Type = System.String,  Property 
			if (ReferenceEquals(this.AuthenticationModuleRedirectUri, null) ? !ReferenceEquals(compareTo.AuthenticationModuleRedirectUri, null) : !this.AuthenticationModuleRedirectUri.Equals(compareTo.AuthenticationModuleRedirectUri)) 
			{
				return false;
			}
			// SessionModuleBaseUri: Type = System.String,  Property 
			if (ReferenceEquals(this.SessionModuleBaseUri, null) ? !ReferenceEquals(compareTo.SessionModuleBaseUri, null) : !this.SessionModuleBaseUri.Equals(compareTo.SessionModuleBaseUri)) 
			{
				return false;
			}
			// LoadBalancingModuleBaseUri: Type = System.String,  Property 
			if (ReferenceEquals(this.LoadBalancingModuleBaseUri, null) ? !ReferenceEquals(compareTo.LoadBalancingModuleBaseUri, null) : !this.LoadBalancingModuleBaseUri.Equals(compareTo.LoadBalancingModuleBaseUri)) 
			{
				return false;
			}
			// UseStickyLoadBalancing: Type = System.Boolean,  Property 
			if (!this.UseStickyLoadBalancing.Equals(compareTo.UseStickyLoadBalancing)) 
			{
				return false;
			}
			// AuthenticationMethod: Type = Proxy.Domain.Model.AuthenticationMethodEnum,  Property 
			if (!this.AuthenticationMethod.Equals(compareTo.AuthenticationMethod)) 
			{
				return false;
			}
			// HeaderAuthenticationMode: Type = Proxy.Domain.Model.HeaderAuthenticationModeEnum,  Property 
			if (!this.HeaderAuthenticationMode.Equals(compareTo.HeaderAuthenticationMode)) 
			{
				return false;
			}
			// HeaderAuthenticationHeaderName: Type = System.String,  Property 
			if (ReferenceEquals(this.HeaderAuthenticationHeaderName, null) ? !ReferenceEquals(compareTo.HeaderAuthenticationHeaderName, null) : !this.HeaderAuthenticationHeaderName.Equals(compareTo.HeaderAuthenticationHeaderName)) 
			{
				return false;
			}
			// HeaderAuthenticationStaticUserDirectory: Type = System.String,  Property 
			if (ReferenceEquals(this.HeaderAuthenticationStaticUserDirectory, null) ? !ReferenceEquals(compareTo.HeaderAuthenticationStaticUserDirectory, null) : !this.HeaderAuthenticationStaticUserDirectory.Equals(compareTo.HeaderAuthenticationStaticUserDirectory)) 
			{
				return false;
			}
			// HeaderAuthenticationDynamicUserDirectory: Type = System.String,  Property 
			if (ReferenceEquals(this.HeaderAuthenticationDynamicUserDirectory, null) ? !ReferenceEquals(compareTo.HeaderAuthenticationDynamicUserDirectory, null) : !this.HeaderAuthenticationDynamicUserDirectory.Equals(compareTo.HeaderAuthenticationDynamicUserDirectory)) 
			{
				return false;
			}
			// AnonymousAccessMode: Type = Proxy.Domain.Model.AnonymousAccessModeEnum,  Property 
			if (!this.AnonymousAccessMode.Equals(compareTo.AnonymousAccessMode)) 
			{
				return false;
			}
			// WindowsAuthenticationEnabledDevicePattern: Type = System.String,  Property 
			if (ReferenceEquals(this.WindowsAuthenticationEnabledDevicePattern, null) ? !ReferenceEquals(compareTo.WindowsAuthenticationEnabledDevicePattern, null) : !this.WindowsAuthenticationEnabledDevicePattern.Equals(compareTo.WindowsAuthenticationEnabledDevicePattern)) 
			{
				return false;
			}
			// SessionCookieHeaderName: Type = System.String,  Property 
			if (ReferenceEquals(this.SessionCookieHeaderName, null) ? !ReferenceEquals(compareTo.SessionCookieHeaderName, null) : !this.SessionCookieHeaderName.Equals(compareTo.SessionCookieHeaderName)) 
			{
				return false;
			}
			// SessionCookieDomain: Type = System.String,  Property 
			if (ReferenceEquals(this.SessionCookieDomain, null) ? !ReferenceEquals(compareTo.SessionCookieDomain, null) : !this.SessionCookieDomain.Equals(compareTo.SessionCookieDomain)) 
			{
				return false;
			}
			// HasSecureAttributeHttps: Type = System.Boolean,  Property 
			if (!this.HasSecureAttributeHttps.Equals(compareTo.HasSecureAttributeHttps)) 
			{
				return false;
			}
			// SameSiteAttributeHttps: Type = Proxy.Domain.Model.SameSiteAttributeHttpsEnum,  Property 
			if (!this.SameSiteAttributeHttps.Equals(compareTo.SameSiteAttributeHttps)) 
			{
				return false;
			}
			// HasSecureAttributeHttp: Type = System.Boolean,  Property 
			if (!this.HasSecureAttributeHttp.Equals(compareTo.HasSecureAttributeHttp)) 
			{
				return false;
			}
			// SameSiteAttributeHttp: Type = Proxy.Domain.Model.SameSiteAttributeHttpsEnum,  Property 
			if (!this.SameSiteAttributeHttp.Equals(compareTo.SameSiteAttributeHttp)) 
			{
				return false;
			}
			// AdditionalResponseHeaders: Type = System.String,  Property 
			if (ReferenceEquals(this.AdditionalResponseHeaders, null) ? !ReferenceEquals(compareTo.AdditionalResponseHeaders, null) : !this.AdditionalResponseHeaders.Equals(compareTo.AdditionalResponseHeaders)) 
			{
				return false;
			}
			// SessionInactivityTimeout: Type = System.Int32,  Property 
			if (!this.SessionInactivityTimeout.Equals(compareTo.SessionInactivityTimeout)) 
			{
				return false;
			}
			// ExtendedSecurityEnvironment: Type = System.Boolean,  Property 
			if (!this.ExtendedSecurityEnvironment.Equals(compareTo.ExtendedSecurityEnvironment)) 
			{
				return false;
			}
			// DefaultVirtualProxy: Type = System.Boolean,  Property 
			if (!this.DefaultVirtualProxy.Equals(compareTo.DefaultVirtualProxy)) 
			{
				return false;
			}
			// SamlMetadataIdP: Type = System.String,  Property 
			if (ReferenceEquals(this.SamlMetadataIdP, null) ? !ReferenceEquals(compareTo.SamlMetadataIdP, null) : !this.SamlMetadataIdP.Equals(compareTo.SamlMetadataIdP)) 
			{
				return false;
			}
			// SamlHostUri: Type = System.String,  Property 
			if (ReferenceEquals(this.SamlHostUri, null) ? !ReferenceEquals(compareTo.SamlHostUri, null) : !this.SamlHostUri.Equals(compareTo.SamlHostUri)) 
			{
				return false;
			}
			// SamlEntityId: Type = System.String,  Property 
			if (ReferenceEquals(this.SamlEntityId, null) ? !ReferenceEquals(compareTo.SamlEntityId, null) : !this.SamlEntityId.Equals(compareTo.SamlEntityId)) 
			{
				return false;
			}
			// SamlAttributeUserId: Type = System.String,  Property 
			if (ReferenceEquals(this.SamlAttributeUserId, null) ? !ReferenceEquals(compareTo.SamlAttributeUserId, null) : !this.SamlAttributeUserId.Equals(compareTo.SamlAttributeUserId)) 
			{
				return false;
			}
			// SamlAttributeUserDirectory: Type = System.String,  Property 
			if (ReferenceEquals(this.SamlAttributeUserDirectory, null) ? !ReferenceEquals(compareTo.SamlAttributeUserDirectory, null) : !this.SamlAttributeUserDirectory.Equals(compareTo.SamlAttributeUserDirectory)) 
			{
				return false;
			}
			// SamlAttributeSigningAlgorithm: Type = Proxy.Domain.Model.SamlAttributeSigningAlgorithmEnum,  Property 
			if (!this.SamlAttributeSigningAlgorithm.Equals(compareTo.SamlAttributeSigningAlgorithm)) 
			{
				return false;
			}
			// JwtAttributeUserId: Type = System.String,  Property 
			if (ReferenceEquals(this.JwtAttributeUserId, null) ? !ReferenceEquals(compareTo.JwtAttributeUserId, null) : !this.JwtAttributeUserId.Equals(compareTo.JwtAttributeUserId)) 
			{
				return false;
			}
			// JwtAttributeUserDirectory: Type = System.String,  Property 
			if (ReferenceEquals(this.JwtAttributeUserDirectory, null) ? !ReferenceEquals(compareTo.JwtAttributeUserDirectory, null) : !this.JwtAttributeUserDirectory.Equals(compareTo.JwtAttributeUserDirectory)) 
			{
				return false;
			}
			// JwtAudience: Type = System.String,  Property 
			if (ReferenceEquals(this.JwtAudience, null) ? !ReferenceEquals(compareTo.JwtAudience, null) : !this.JwtAudience.Equals(compareTo.JwtAudience)) 
			{
				return false;
			}
			// JwtPublicKeyCertificate: Type = System.String,  Property 
			if (ReferenceEquals(this.JwtPublicKeyCertificate, null) ? !ReferenceEquals(compareTo.JwtPublicKeyCertificate, null) : !this.JwtPublicKeyCertificate.Equals(compareTo.JwtPublicKeyCertificate)) 
			{
				return false;
			}
			// MagicLinkHostUri: Type = System.String,  Property 
			if (ReferenceEquals(this.MagicLinkHostUri, null) ? !ReferenceEquals(compareTo.MagicLinkHostUri, null) : !this.MagicLinkHostUri.Equals(compareTo.MagicLinkHostUri)) 
			{
				return false;
			}
			// MagicLinkFriendlyName: Type = System.String,  Property 
			if (ReferenceEquals(this.MagicLinkFriendlyName, null) ? !ReferenceEquals(compareTo.MagicLinkFriendlyName, null) : !this.MagicLinkFriendlyName.Equals(compareTo.MagicLinkFriendlyName)) 
			{
				return false;
			}
			// SamlSlo: Type = System.Boolean,  Property 
			if (!this.SamlSlo.Equals(compareTo.SamlSlo)) 
			{
				return false;
			}
			// CustomProperties, LoadBalancingServerNodes, WebsocketCrossOriginWhiteList, Tags,
			// SamlAttributeMap and JwtAttributeMap are never compared. Two configs differing only
			// in those collections are equal. GetHashCode leaves out the same members, which keeps
			// equal objects hashing alike. Any field added to one method must be added to the
			// other.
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
            // Every term is multiplied by the same 397 and then XORed, so the order of terms does
            // not change the result, and two identical terms cancel. For example, if Prefix and
            // Description hold the same string, their two products XOR to 0. A bool contributes
            // 397 when true and 0 when false, so two true flags cancel each other. The
            // multiplication wraps on overflow in the default unchecked context. Null strings
            // contribute 0, the same as a string whose hash is 0.
            return base.GetHashCode() // Object type: Proxy.Domain.Model.AbstractRepositoryObject
					 	^ ( Prefix != null ? Prefix.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( Description != null ? Description.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( AuthenticationModuleRedirectUri != null ? AuthenticationModuleRedirectUri.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SessionModuleBaseUri != null ? SessionModuleBaseUri.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( LoadBalancingModuleBaseUri != null ? LoadBalancingModuleBaseUri.GetHashCode() : 0 ) * 397 //System.String
					 	^ UseStickyLoadBalancing.GetHashCode() * 397 //System.Boolean
					 	^ AuthenticationMethod.GetHashCode() * 397 //Proxy.Domain.Model.AuthenticationMethodEnum
					 	^ HeaderAuthenticationMode.GetHashCode() * 397 //Proxy.Domain.Model.HeaderAuthenticationModeEnum
					 	^ ( HeaderAuthenticationHeaderName != null ? HeaderAuthenticationHeaderName.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( HeaderAuthenticationStaticUserDirectory != null ? HeaderAuthenticationStaticUserDirectory.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( HeaderAuthenticationDynamicUserDirectory != null ? HeaderAuthenticationDynamicUserDirectory.GetHashCode() : 0 ) * 397 //System.String
					 	^ AnonymousAccessMode.GetHashCode() * 397 //Proxy.Domain.Model.AnonymousAccessModeEnum
					 	^ ( WindowsAuthenticationEnabledDevicePattern != null ? WindowsAuthenticationEnabledDevicePattern.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SessionCookieHeaderName != null ? SessionCookieHeaderName.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SessionCookieDomain != null ? SessionCookieDomain.GetHashCode() : 0 ) * 397 //System.String
					 	^ HasSecureAttributeHttps.GetHashCode() * 397 //System.Boolean
					 	^ SameSiteAttributeHttps.GetHashCode() * 397 //Proxy.Domain.Model.SameSiteAttributeHttpsEnum
					 	^ HasSecureAttributeHttp.GetHashCode() * 397 //System.Boolean
					 	^ SameSiteAttributeHttp.GetHashCode() * 397 //Proxy.Domain.Model.SameSiteAttributeHttpsEnum
					 	^ ( AdditionalResponseHeaders != null ? AdditionalResponseHeaders.GetHashCode() : 0 ) * 397 //System.String
					 	^ SessionInactivityTimeout.GetHashCode() * 397 //System.Int32
					 	^ ExtendedSecurityEnvironment.GetHashCode() * 397 //System.Boolean
					 	^ DefaultVirtualProxy.GetHashCode() * 397 //System.Boolean
					 	^ ( SamlMetadataIdP != null ? SamlMetadataIdP.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SamlHostUri != null ? SamlHostUri.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SamlEntityId != null ? SamlEntityId.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SamlAttributeUserId != null ? SamlAttributeUserId.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( SamlAttributeUserDirectory != null ? SamlAttributeUserDirectory.GetHashCode() : 0 ) * 397 //System.String
					 	^ SamlAttributeSigningAlgorithm.GetHashCode() * 397 //Proxy.Domain.Model.SamlAttributeSigningAlgorithmEnum
					 	^ ( JwtAttributeUserId != null ? JwtAttributeUserId.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( JwtAttributeUserDirectory != null ? JwtAttributeUserDirectory.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( JwtAudience != null ? JwtAudience.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( JwtPublicKeyCertificate != null ? JwtPublicKeyCertificate.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( MagicLinkHostUri != null ? MagicLinkHostUri.GetHashCode() : 0 ) * 397 //System.String
					 	^ ( MagicLinkFriendlyName != null ? MagicLinkFriendlyName.GetHashCode() : 0 ) * 397 //System.String
					 	^ SamlSlo.GetHashCode() * 397 //System.Boolean
;
        }
		#endregion

		#region implicit
		#endregion
	}
}
