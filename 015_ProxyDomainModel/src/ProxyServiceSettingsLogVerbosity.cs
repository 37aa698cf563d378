/*
 * Holds the log levels a proxy service uses for its audit, security, service, performance and
 * system logs. Two are LogVerbosityAuditActivityEnum levels and five are LogVerbosityServiceEnum
 * levels. The constructor sets the first two to Basic and the other five to Info. Equality needs
 * the Equals(dc) check and all seven levels to match, and the hash mixes the same seven into the
 * base hash.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
	/// <summary>
	/// Log verbosity settings for the Proxy Service.
    /// <para>
    /// Defines the log level that should be logged in the audit, performance, services and system logs.
    /// </para>
	/// </summary>
	[DataContract]
    public class ProxyServiceSettingsLogVerbosity : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name="logVerbosityAuditActivity")]
        public LogVerbosityAuditActivityEnum LogVerbosityAuditActivity { get; set; }

        /// <summary>
        /// This member uses the audit-activity enum type, not the service one, so it takes the same
        /// values as LogVerbosityAuditActivity.
        /// </summary>
        [DataMember(Name="logVerbosityAuditSecurity")]
        public LogVerbosityAuditActivityEnum LogVerbosityAuditSecurity { get; set; }

        [DataMember(Name="logVerbosityService")]
        public LogVerbosityServiceEnum LogVerbosityService { get; set; }

        /// <summary>
        /// Unlike the two audit members above, this one uses the service enum, so it shares its
        /// value set with Service, Performance, Security and System.
        /// </summary>
        [DataMember(Name="logVerbosityAudit")]
        public LogVerbosityServiceEnum LogVerbosityAudit { get; set; }

        [DataMember(Name="logVerbosityPerformance")]
        public LogVerbosityServiceEnum LogVerbosityPerformance { get; set; }

        [DataMember(Name="logVerbositySecurity")]
        public LogVerbosityServiceEnum LogVerbositySecurity { get; set; }

        [DataMember(Name="logVerbositySystem")]
        public LogVerbosityServiceEnum LogVerbositySystem { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public ProxyServiceSettingsLogVerbosity()
		{
			ID = default(Guid);
			CreatedDate = DateTimeUtilities.SQLMinValue;
			ModifiedDate = DateTimeUtilities.SQLMinValue;
			ModifiedByUserName = "";

            LogVerbosityAuditActivity = LogVerbosityAuditActivityEnum.Basic;
            LogVerbosityAuditSecurity = LogVerbosityAuditActivityEnum.Basic;

            LogVerbosityService = LogVerbosityServiceEnum.Info;
            LogVerbosityAudit = LogVerbosityServiceEnum.Info;
            LogVerbosityPerformance = LogVerbosityServiceEnum.Info;
            LogVerbositySecurity = LogVerbosityServiceEnum.Info;
            LogVerbositySystem = LogVerbosityServiceEnum.Info;
        }

		public override bool Equals(object obj)
		{
		    ProxyServiceSettingsLogVerbosity dc = obj as ProxyServiceSettingsLogVerbosity;
		    // A null or different-type argument ends the check at once. The seven enum comparisons
		    // then run one inside another, each comparing underlying values.
		    if (dc != null && Equals(dc))
		    {
		        if (LogVerbosityAuditActivity.Equals(dc.LogVerbosityAuditActivity))
		        {
		            if (LogVerbosityAuditSecurity.Equals(dc.LogVerbosityAuditSecurity))
		            {
		                if (LogVerbosityService.Equals(dc.LogVerbosityService))
		                {
		                    if (LogVerbosityAudit.Equals(dc.LogVerbosityAudit))
		                    {
		                        if (LogVerbosityPerformance.Equals(dc.LogVerbosityPerformance))
		                        {
		                            if (LogVerbositySecurity.Equals(dc.LogVerbositySecurity))
		                            {
		                                if (LogVerbositySystem.Equals(dc.LogVerbositySystem))
		                                    return true;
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
	        // Each enum hash is scaled by 397 before the XOR, and identical terms cancel under
	        // XOR. With the defaults, the two Basic terms cancel and four of the five Info terms
	        // cancel. The result is the base hash XOR Info's hash times 397.
	        return base.GetHashCode() ^ LogVerbosityAuditActivity.GetHashCode()*397 ^ LogVerbosityAuditSecurity.GetHashCode()*397 ^ LogVerbosityService.GetHashCode()*397 ^ LogVerbosityAudit.GetHashCode()*397 ^ LogVerbosityPerformance.GetHashCode()*397 ^ LogVerbositySecurity.GetHashCode()*397 ^ LogVerbositySystem.GetHashCode()*397;
	    }
	}
}
