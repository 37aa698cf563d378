/*
 * Holds the listening, HTTP-limit, logging and page-template settings of a proxy service, with
 * defaults set in the constructor. Equals runs a nested chain of field comparisons after the
 * Equals(dc) check and returns true only when every one matches. GetHashCode folds in the same
 * sixteen fields, so values that compare equal hash alike as long as the base hash agrees. The
 * nested LogVerbosity object and the VirtualProxies list take part in neither.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.ExtendedFramework;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
	/// <summary>
	/// Proxy Service Settings
	/// <para>
	/// Defines the settings for the proxy service.
	/// </para>
	/// </summary>
	[DataContract]
    public class ProxyServiceSettings : AbstractRepositoryObject, IProxyModelObject
	{
		[InCondensed]
		[DataMember(Name="id")]
		public override Guid ID { get; set; }

		[DataMember(Name="createdDate")]
		public override DateTime CreatedDate { get; set; }

		[DataMember(Name="modifiedDate")]
		public override DateTime ModifiedDate { get; set; }

		[DataMember(Name="modifiedByUserName")]
		public override string ModifiedByUserName { get; set; }

		[DataMember(Name="listenPort")]
	    public int ListenPort { get; set; }

        [DataMember(Name="allowHttp")]
	    public bool AllowHttp { get; set; }

        [DataMember(Name="unencryptedListenPort")]
	    public int UnencryptedListenPort { get; set; }

        [RequiresBootstrap]
        [DataMember(Name = "authenticationListenPort")]
        public int AuthenticationListenPort { get; set; }

		[DataMember(Name="kerberosAuthentication")]
	    public bool KerberosAuthentication { get; set; }

        [RequiresBootstrap]
        [DataMember(Name = "unencryptedAuthenticationListenPort")]
        public int UnencryptedAuthenticationListenPort { get; set; }

        [RequiresBootstrap]
        [DataMember(Name="sslBrowserCertificateThumbprint")]
        public string SslBrowserCertificateThumbprint { get; set; }

		// HTTP limits
		[DataMember(Name="keepAliveTimeoutSeconds")]
	    public int KeepAliveTimeoutSeconds { get; set; }
		[DataMember(Name="maxHeaderSizeBytes")]
	    public int MaxHeaderSizeBytes { get; set; }
		[DataMember(Name="maxHeaderLines")]
	    public int MaxHeaderLines { get; set; }

        /// <summary>
        /// This object is never compared in Equals or hashed, so editing it leaves two
        /// otherwise-equal settings objects equal.
        /// </summary>
        [DataMember(Name="logVerbosity")]
	    public ProxyServiceSettingsLogVerbosity LogVerbosity { get; set; }

        [DataMember(Name="useWsTrace")]
	    public bool UseWsTrace { get; set; }

        [DataMember(Name="performanceLoggingInterval")]
	    public int PerformanceLoggingInterval { get; set; }

	    [RequiresBootstrap]
	    [DataMember(Name="restListenPort")]
	    public int RestListenPort { get; set; }

		/// <summary>
		/// The list starts empty and, like LogVerbosity, is ignored by Equals and GetHashCode.
		/// </summary>
		[DataMember(Name="virtualProxies")]
	    public List<VirtualProxyConfig> VirtualProxies { get; set; }

		[DataMember(Name="formAuthenticationPageTemplate")]
	    public string FormAuthenticationPageTemplate { get; set; }
		[DataMember(Name="loggedOutPageTemplate")]
		public string LoggedOutPageTemplate { get; set; }
		[DataMember(Name="errorPageTemplate")]
	    public string ErrorPageTemplate { get; set; }


	    /// <summary>
		/// Constructor
		/// </summary>
		public ProxyServiceSettings()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";

			// Ports default to 443 and 80 for the main and unencrypted listeners, 4244 and 4248
			// for the authentication listeners, and 4243 for REST. Nothing here checks their
			// range, so any int can be assigned.
			ListenPort = 443;
		    AllowHttp = false;
		    UnencryptedListenPort = 80;
		    AuthenticationListenPort = 4244;
			KerberosAuthentication = false;
            UnencryptedAuthenticationListenPort = 4248;
	        SslBrowserCertificateThumbprint = "";

			// HTTP limits default to a 10 second keep-alive, 16384 header bytes (16 KiB) and 100
			// header lines.
			KeepAliveTimeoutSeconds = 10;
			MaxHeaderSizeBytes = 16384;
			MaxHeaderLines = 100;

            // A fresh ProxyServiceSettingsLogVerbosity takes its own constructor defaults for
            // every level, so a new settings object has no null LogVerbosity unless one is
            // assigned later.
            LogVerbosity = new ProxyServiceSettingsLogVerbosity();
			UseWsTrace = false;
			PerformanceLoggingInterval = 5;

			RestListenPort = 4243;

			VirtualProxies = new List<VirtualProxyConfig>();

			// The templates start empty rather than null. Equals and GetHashCode both handle
			// either case, and an empty string equals only another empty string.
			FormAuthenticationPageTemplate = "";
			LoggedOutPageTemplate = "";
			ErrorPageTemplate = "";
		}

        public override bool Equals(object obj)
        {
            // The as-cast gives null for any other type or a null obj, which ends the chain in
            // false.
            ProxyServiceSettings dc = obj as ProxyServiceSettings;
            // Each nested if must pass in turn, and the first mismatch falls through to the
            // closing return false. The order changes only which comparison runs first, not the
            // result.
            if (dc != null && Equals(dc))
            {
                if (ListenPort.Equals(dc.ListenPort))
                {
                    if (AllowHttp.Equals(dc.AllowHttp))
                    {
                        if (UnencryptedListenPort.Equals(dc.UnencryptedListenPort))
                        {
                            if (AuthenticationListenPort.Equals(dc.AuthenticationListenPort))
                            {
                                if (KerberosAuthentication.Equals(dc.KerberosAuthentication))
                                {
                                    if (UnencryptedAuthenticationListenPort.Equals(dc.UnencryptedAuthenticationListenPort))
                                    {
                                        // For the thumbprint and the three templates, null equals
                                        // only null, and non-null strings compare ordinally and
                                        // case-sensitively. A thumbprint stored in different
                                        // letter case therefore counts as different.
                                        if (SslBrowserCertificateThumbprint == null
                                            ? dc.SslBrowserCertificateThumbprint == null
                                            : SslBrowserCertificateThumbprint.Equals(dc.SslBrowserCertificateThumbprint))
                                        {
                                            if (KeepAliveTimeoutSeconds.Equals(dc.KeepAliveTimeoutSeconds))
                                            {
                                                if (MaxHeaderSizeBytes.Equals(dc.MaxHeaderSizeBytes))
                                                {
                                                    if (MaxHeaderLines.Equals(dc.MaxHeaderLines))
                                                    {
                                                        if (UseWsTrace.Equals(dc.UseWsTrace))
                                                        {
                                                            if (PerformanceLoggingInterval.Equals(dc.PerformanceLoggingInterval))
                                                            {
                                                                if (RestListenPort.Equals(dc.RestListenPort))
                                                                {
                                                                    if (FormAuthenticationPageTemplate == null
                                                                        ? dc.FormAuthenticationPageTemplate == null
                                                                        : FormAuthenticationPageTemplate.Equals(
                                                                            dc.FormAuthenticationPageTemplate))
                                                                    {
                                                                        if (LoggedOutPageTemplate == null
                                                                            ? dc.LoggedOutPageTemplate == null
                                                                            : LoggedOutPageTemplate.Equals(
                                                                                dc.LoggedOutPageTemplate))
                                                                        {
                                                                            if (ErrorPageTemplate == null
                                                                                ? dc.ErrorPageTemplate == null
                                                                                : ErrorPageTemplate.Equals(
                                                                                    dc.ErrorPageTemplate))
                                                                                return true;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

	    public override int GetHashCode()
	    {
	        // Each term is multiplied by 397 before the XOR because * binds tighter than ^. With
	        // the defaults, ListenPort gives 443*397 = 175871 and UnencryptedListenPort gives
	        // 80*397 = 31760. False booleans contribute 0, since false hashes to 0 and true to 1.
	        // Null strings contribute 0, mirroring the null rule in Equals. Products wrap on
	        // overflow in an unchecked context. Any field hashed here must also be compared in
	        // Equals, or two equal objects could get different hashes.
	        return base.GetHashCode() ^ ListenPort.GetHashCode()*397 ^ AllowHttp.GetHashCode()*397 ^ UnencryptedListenPort.GetHashCode()*397 ^ AuthenticationListenPort.GetHashCode()*397 ^ KerberosAuthentication.GetHashCode()*397 ^ UnencryptedAuthenticationListenPort.GetHashCode()*397 ^ (SslBrowserCertificateThumbprint != null ? SslBrowserCertificateThumbprint.GetHashCode() : 0)*397 ^ KeepAliveTimeoutSeconds.GetHashCode()*397 ^ MaxHeaderSizeBytes.GetHashCode()*397 ^ MaxHeaderLines.GetHashCode()*397 ^ UseWsTrace.GetHashCode()*397 ^ PerformanceLoggingInterval.GetHashCode()*397 ^ RestListenPort.GetHashCode()*397 ^ (FormAuthenticationPageTemplate != null ? FormAuthenticationPageTemplate.GetHashCode() : 0)*397 ^ (LoggedOutPageTemplate != null ? LoggedOutPageTemplate.GetHashCode() : 0)*397 ^ (ErrorPageTemplate != null ? ErrorPageTemplate.GetHashCode() : 0)*397;
	    }
	}
}
