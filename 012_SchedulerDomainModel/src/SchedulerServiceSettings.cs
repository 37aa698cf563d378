/*
 * Holds scheduler service settings: service type, concurrent engine limit, engine timeout and a
 * nested log-verbosity record, serialized under camelCase names. The constructor sets defaults of
 * Slave, 4 engines and 30 for the timeout, and creates a fresh log-verbosity object. Equals and
 * GetHashCode cover the same three scalar fields plus the base comparison. Both leave LogVerbosity
 * out, so equal objects still hash alike.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "Settings", FullName = "SchedulerService.Settings")]
    public class SchedulerServiceSettings : AbstractRepositoryObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [DataMember(Name = "schedulerServiceType")]
        public SchedulerServiceTypeEnum SchedulerServiceType { get; set; }

        [DataMember(Name = "maxConcurrentEngines")]
        public int MaxConcurrentEngines { get; set; }

        [DataMember(Name = "engineTimeout")]
        public int EngineTimeout { get; set; }

        [DataMember(Name = "logVerbosity")]
        public SchedulerServiceSettingsLogVerbosity LogVerbosity { get; set; }
        public SchedulerServiceSettings()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.SchedulerServiceType = SchedulerServiceTypeEnum.Slave;
            this.MaxConcurrentEngines = 4;
            this.EngineTimeout = 30;
            this.LogVerbosity = new SchedulerServiceSettingsLogVerbosity();
        }

        public override bool Equals(object obj)
        {
             var that = obj as SchedulerServiceSettings;

            if (that == null) return false;

            // Two settings objects that differ only in log verbosity compare equal here, provided
            // the base comparison also agrees.
            return base.Equals(that) &&
            this.SchedulerServiceType.Equals(that.SchedulerServiceType) &&
            this.MaxConcurrentEngines.Equals(that.MaxConcurrentEngines) && 
            this.EngineTimeout.Equals(that.EngineTimeout); 
        }

        public override int GetHashCode()
        {
             // Multiplication binds before XOR, so each field contributes its hash times 397. With
             // the defaults the integer terms are 4*397 = 1588 and 30*397 = 11910, and these are
             // XORed with the base hash and the service type term.
             return base.GetHashCode() 
            ^ this.SchedulerServiceType.GetHashCode() * 397 
             ^this.MaxConcurrentEngines.GetHashCode() * 397
             ^this.EngineTimeout.GetHashCode() * 397; 
        }
    }
}
