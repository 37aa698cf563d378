/*
 * Tracks the server-side ids returned for each configured subscription. Adding clears the id list
 * and adds every subscription in order. Removal deletes each stored id and then clears the list.
 * KeepAlive pings the ids in order and reports false when there are none or when the first ping
 * fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppDistributionService.Notifications.Model;
using Microsoft.Extensions.Logging;

namespace AppDistributionService.Notifications
{
    public class SubscriptionManager : ISubscriptionManager
    {
        private readonly INotificationRestClient _client;
        private readonly ILogger<SubscriptionManager> _logger;
        private readonly IEnumerable<Subscription> _subscriptions;

        private readonly IList<string> _handles = new List<string>();

        public SubscriptionManager(INotificationRestClient client,
            IEnumerable<Subscription> subscriptions,
            ILogger<SubscriptionManager> logger)
        {
            _client = client;
            _logger = logger;
            // A null list becomes empty, so AddSubscriptions adds nothing and KeepAlive then
            // always returns false.
            _subscriptions = subscriptions ?? Enumerable.Empty<Subscription>();
        }

        public async Task AddSubscriptions()
        {
            _logger.LogInformation("Add notification subscriptions.");

            // Earlier ids are dropped without being deleted; if an add throws midway, only the ids
            // added before it remain.
            _handles.Clear();
            foreach (var subscription in _subscriptions)
            {
                _handles.Add(await _client.AddSubscription(subscription));
            }

            _logger.LogInformation("Done, added {subscriptionCount} notification subscriptions.", _handles.Count);
        }

        public async Task RemoveSubscriptions()
        {
            _logger.LogInformation("Removing notification subscriptions.");

            foreach (var subscriptionId in _handles)
            {
                // If a delete throws, the loop stops and the list is not cleared, so a later call
                // tries every id again, including ones already deleted.
                await _client.DeleteSubscription(subscriptionId);
            }

            _handles.Clear();

            _logger.LogInformation("Done, all notification subscriptions removed.");
        }

        /// <summary>
        /// Sends an asynchronous ping request to all subscriptions.
        /// </summary>
        /// <returns><c>true</c> if all subscriptions are alive; otherwise <c>false</c>.</returns>
        public async Task<bool> KeepAlive()
        {
            // An empty list counts as not alive, so the host re-adds its subscriptions.
            if (!_handles.Any())
            {
                return false;
            }

            foreach (var id in _handles)
            {
                // Stop ping if any subscription is broken
                if (!await _client.PingSubscription(id))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
