/*
 * Registers everything the background subscription host needs: the configuration as a singleton, a
 * transient subscription manager built with a fixed subscription list, the notification client and
 * the hosted service. The notification client is obtained by resolving the Qrs client and casting
 * it, so both share one typed HTTP client registration. Because the hosted service is a singleton,
 * it keeps the single manager, and that manager's handle list, it received at construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AppDistributionService.Model;
using AppDistributionService.Notifications;
using AppDistributionService.Notifications.Model;

namespace AppDistributionService.Extensions
{
    public static class ServiceCollectionSubscriptionHostExtensions
    {
        public static IServiceCollection AddSubscriptionHost(this IServiceCollection services, SubscriptionConfiguration config, IEnumerable<Subscription> subscriptions)
        {
            if (services == null) { throw new ArgumentNullException(nameof(services)); }
            if (config == null) { throw new ArgumentNullException(nameof(config)); }

            services.AddSingleton(p => config);
            // Transient, so each resolution builds a manager with an empty handle list; handles
            // live only in the instance that added them.
            services.AddTransient<ISubscriptionManager>(p => new SubscriptionManager(p.GetService<INotificationRestClient>(),
                                                                                     subscriptions,
                                                                                     p.GetService<ILogger<SubscriptionManager>>()));
            // The cast throws InvalidCastException if IQrsRestClient resolves to any type other
            // than QrsRestClient.
            services.AddTransient<INotificationRestClient>(p => (Sense.QrsRestClient)p.GetService<Sense.IQrsRestClient>());
            services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService, SubscriptionHostService>();

            return services;
        }

        /// <summary>
        /// Registers a single default subscription for updates to App entities on the app.update
        /// topic, named after config.Target.
        /// </summary>
        public static IServiceCollection AddSubscriptionHost(this IServiceCollection services, SubscriptionConfiguration config)
        {
            return AddSubscriptionHost(services, config, new[]
            {
                new Subscription
                {
                    ServiceName = config.Target,
                    EntityTypeName = "App",
                    Topic = NotificationEventType.UpdateApp.Topic(),
                    FilterChangeType = ChangeType.Update,
                },
            });
        }
    }
}
