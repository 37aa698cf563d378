/*
 * Contract for an event's operational record: its identity, creation and modification audit
 * fields, and a count of how often it was triggered.
 */
using Scheduler.Domain.Model.Interfaces.Common;
using System;

namespace Scheduler.Domain.Model
{
    public interface IEventOperational : IModelObject
    {
        Guid ID { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
        int TimesTriggered { get; set; }
    }
}
