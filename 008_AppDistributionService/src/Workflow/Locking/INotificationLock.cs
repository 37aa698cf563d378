/*
 * Defines a lock that takes a notification callback with its payload and a cancellation token, and
 * reports a bool.
 */
using AppDistributionService.Notifications.Model;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AppDistributionService.Workflow.Locking
{
    public interface INotificationLock
    {
        Task<bool> Lock(Func<Task> notification, NotificationEventPayload payload, CancellationToken cancellationToken);
    }
}
