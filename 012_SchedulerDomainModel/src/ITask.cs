/*
 * Contract for a task definition: identity and audit fields, a name, a task type and an enabled
 * flag. It also holds a session timeout, a retry limit and a settable list of tags.
 */
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Collections.Generic;

namespace Scheduler.Domain.Model
{
    public interface ITask : IModelObject
	{
		Guid ID { get; set; }
		DateTime CreatedDate { get; set; }
		DateTime ModifiedDate { get; set; }
		string ModifiedByUserName { get; set; }
		string Name { get; set; }
		TaskTypeEnum TaskType { get; set; }
		bool Enabled { get; set; }
		int TaskSessionTimeout { get; set; }
		int MaxRetries { get; set; }
		List<Tag> Tags { get; set; }
	}
}
