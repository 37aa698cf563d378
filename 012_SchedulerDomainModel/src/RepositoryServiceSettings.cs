/*
 * Bundles a repository service's settings: four nested setting objects for the external
 * certificate, synchronization, cleaning agent and log verbosity, plus the UseRuleTrace flag. The
 * Resource attribute's FullName places it under RepositoryService, matching the
 * RepositoryService.Settings property that holds it. The cleaning agent and external certificate
 * types extend that path again. Equals and GetHashCode look only at the base object and
 * UseRuleTrace, so differences inside the nested objects do not make two settings unequal.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;


namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "Settings", FullName = "RepositoryService.Settings")]
    public class RepositoryServiceSettings : AbstractRepositoryObject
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

        [DataMember(Name = "externalCertificate")]
        public RepositoryServiceSettingsExternalCert ExternalCertificate { get; set; }

        [DataMember(Name = "synchronization")]
        public RepositoryServiceSettingsSynchronization Synchronization { get; set; }

        [DataMember(Name = "cleaningAgent")]
        public RepositoryServiceSettingsCleaningAgent CleaningAgent { get; set; }

        [DataMember(Name = "logVerbosity")]
        public RepositoryServiceSettingsLogVerbosity LogVerbosity { get; set; }

        [DataMember(Name = "useRuleTrace")]
        public bool UseRuleTrace { get; set; }

        /// <summary>
        /// Creates a fresh instance of each nested setting object, so none of the four is null
        /// after construction and every settings object owns separate children. UseRuleTrace starts
        /// off.
        /// </summary>
        public RepositoryServiceSettings():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.ExternalCertificate = new RepositoryServiceSettingsExternalCert();
            this.Synchronization = new RepositoryServiceSettingsSynchronization();
            this.CleaningAgent = new RepositoryServiceSettingsCleaningAgent();
            this.LogVerbosity = new RepositoryServiceSettingsLogVerbosity();
            this.UseRuleTrace = false;
        }

        public override bool Equals(object obj)
        {
            var p = obj as RepositoryServiceSettings;
            return p != null && ((base.Equals((object)p))&& 
				UseRuleTrace.Equals(p.UseRuleTrace));
        }

        /// <summary>
        /// With UseRuleTrace false, its hash (0) times 397 is 0 and the result equals
        /// base.GetHashCode(). When it is true, the base hash is XORed with 397.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^
 						UseRuleTrace.GetHashCode()  * 397;
        }
    }
}
