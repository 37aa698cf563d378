/*
 * Maps message-queue topics to event types and handler types, and builds topic handlers from that
 * map. The constructor fixes a single entry: the NotificationEventType.UpdateApp topic, carrying
 * UpdateNotificationsEvent and handled by UpdateHandler. GetTopics lists the mapped topics.
 * GetTopicHandlers<T> picks the entries for event type T and wraps each in a TopicHandler whose
 * handler comes from the service provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppDistributionService.Model;
using Garvovex.ServiceUtils.MessageQueue.Handlers;

namespace AppDistributionService.Event
{
    public class EventHandlerProvider : ITopicHandlerProvider
    {
        private readonly IEnumerable<TopicConfiguration> _handlerConfig;
        private readonly IServiceProvider _serviceProvider;

        public EventHandlerProvider(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            _handlerConfig = new List<TopicConfiguration>()
            {
                new TopicConfiguration()
                {
                    Topic = NotificationEventType.UpdateApp.Topic(),
                    EventType = typeof(UpdateNotificationsEvent),
                    HandlerType = typeof(UpdateHandler)
                }
            };
        }

        public IEnumerable<string> GetTopics()
        {
            return _handlerConfig.Select(c => c.Topic);
        }

        public IEnumerable<ITopicHandler<T>> GetTopicHandlers<T>()
            where T : class
        {
            // Matching uses exact type equality, so a subtype of EventType gets nothing and an
            // unmapped T gives an empty sequence. The query is lazy, so each enumeration builds
            // new TopicHandler objects. The handler itself is resolved from the service provider
            // only when the factory is invoked.
            return
                _handlerConfig
                    .Where(c => typeof(T) == c.EventType)
                    .Select(
                        c =>
                            new TopicHandler<T>(c.Topic,
                                () => (IEventHandler<T>) _serviceProvider.GetService(c.HandlerType)));
        }

        #region Nested type: TopicConfiguration

        private class TopicConfiguration
        {
            public string Topic { get; set; }

            public Type EventType { get; set; }

            public Type HandlerType { get; set; }
        }

        #endregion
    }
}
