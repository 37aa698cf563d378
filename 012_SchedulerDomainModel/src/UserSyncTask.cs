/*
 * Models a user synchronization task tied to a user directory. It carries an operational record,
 * custom properties, tags and the common task settings: name, type, enabled flag, session timeout
 * and retry limit. The constructor creates empty lists and sets defaults of enabled, 1440 for the
 * session timeout and 0 retries, but leaves UserDirectory, Operational and TaskType unset. Equals
 * and GetHashCode use the same five task settings plus the base comparison, so custom properties,
 * tags, the directory and the operational record do not affect them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "UserSyncTask", FullName = "UserSyncTask")]
    public class UserSyncTask : AbstractRepositoryObject, ITask 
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "userDirectory")]
        public UserDirectory UserDirectory { get; set; }

        [InCondensed]
        [DataMember(Name = "operational")]
        public UserSyncTaskOperational Operational { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "taskType")]
        public TaskTypeEnum TaskType { get; set; }

        [InCondensed]
        [DataMember(Name = "enabled")]
        public Boolean Enabled { get; set; }

        [InCondensed]
        [DataMember(Name = "taskSessionTimeout")]
        public int TaskSessionTimeout { get; set; }

        [InCondensed]
        [DataMember(Name = "maxRetries")]
        public int MaxRetries { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }
        public UserSyncTask()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.CustomProperties = new List<CustomPropertyValue>();
            this.Name = "";
            this.Enabled = true;
            this.TaskSessionTimeout = 1440;
            this.MaxRetries = 0;
            this.Tags = new List<Tag>();
        }

        public override bool Equals(object obj)
        {
             var that = obj as UserSyncTask;

            if (that == null) return false;

            // Two tasks whose names are both null count as equal on that field. A null name
            // against a non-null one makes them unequal, and otherwise string.Equals compares the
            // names ordinally.
            return base.Equals(that) &&
            (this.Name == null ? that.Name == null : this.Name.Equals(that.Name)) && 
            this.TaskType.Equals(that.TaskType) && 
            this.Enabled.Equals(that.Enabled) && 
            this.TaskSessionTimeout.Equals(that.TaskSessionTimeout) && 
            this.MaxRetries.Equals(that.MaxRetries); 
        }

        public override int GetHashCode()
        {
             // With the defaults, Enabled true hashes to 1 and adds 397, and the timeout adds
             // 1440*397 = 571680. MaxRetries adds 0*397 = 0, so the retry term drops out of the
             // hash until a nonzero limit is set.
             return base.GetHashCode() 
            ^ (this.Name != null ? this.Name.GetHashCode() : 0) * 397 
            ^ this.TaskType.GetHashCode() * 397 
            ^ this.Enabled.GetHashCode() * 397 
             ^this.TaskSessionTimeout.GetHashCode() * 397
             ^this.MaxRetries.GetHashCode() * 397; 
        }
    }
}
