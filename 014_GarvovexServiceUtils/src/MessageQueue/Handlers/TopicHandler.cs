using System;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    /// <summary>
    /// Gets a handler from the factory for each event, so the handler's lifetime is the factory's.
    /// </summary>
    public class TopicHandler<T> : ITopicHandler<T>
    {
        private readonly Func<IEventHandler<T>> _handlerFactory;

        public TopicHandler(string topic, Func<IEventHandler<T>> handlerFactory)
        {
            Topic = topic;
            _handlerFactory = handlerFactory;
        }

        public string Topic { get; }

        public Task HandleEvent(T eventInfo)
        {
            var handler = _handlerFactory() ?? throw new InvalidOperationException($"No handler is registered for topic '{Topic}'.");
            return handler.HandleEvent(eventInfo);
        }
    }
}
