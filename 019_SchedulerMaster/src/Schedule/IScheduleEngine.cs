/*
 * Contract for the schedule engine. It starts and stops, updates or removes single schema events,
 * removes events in relation to a given list, and compares an event's last date against another
 * ID.
 */
using Scheduler.Domain.Model;
using System;
using System.Collections.Generic;

namespace Scheduler.Master.Schedule
{
    public interface IScheduleEngine
    {
        void Start();
        void Stop();

        void UpdateEvent(SchemaEvent schedulerEvent);
        void RemoveEvent(Guid eventId);
        void RemoveMissingEvents(List<Scheduler.Domain.Model.SchemaEvent> eventInfos);
        bool LastEventDateComparison(SchemaEvent schemaEvent, Guid comparedTo);
    }
}
