/*
 * Receives external change lists on both the master and slave notifier routes and passes them to
 * the notification manager inside a task built by TaskUtil.Run. The method does not await that
 * task. It attaches an empty Catch handler, then FailOnFaulted.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Communication.Notification;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Util;

namespace Scheduler.Core.Resource.Common
{
    public class NotifierResource : IMasterNotifierResource, ISlaveNotifierResource
    {
        private readonly INotificationManager _notificationManager;

        public NotifierResource(INotificationManager notificationManager)
        {
            _notificationManager = notificationManager;
        }

        public void GetNotification(List<ExternalChangeInfo> changeInfos)
        {
            TaskUtil.Run(() =>
            {
                _notificationManager.HandleNotifications(changeInfos);
            })
                .Catch<Exception>(ex=> { })
                .FailOnFaulted();
        }
    }
}
