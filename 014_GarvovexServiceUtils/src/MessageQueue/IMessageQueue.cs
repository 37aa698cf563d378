using System;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue
{
    /// <summary>
    /// Topic-based queue: handlers subscribe to a topic and get each message of it once.
    /// </summary>
    public interface IMessageQueue : IDisposable
    {
        void Start();

        void Stop();

        SubscriptionToken Subscribe<T>(string topic, Func<Message<T>, Task> messageHandler);

        void Unsubscribe(SubscriptionToken token);

        Task PublishAsync<T>(string topic, T payload);
    }
}
