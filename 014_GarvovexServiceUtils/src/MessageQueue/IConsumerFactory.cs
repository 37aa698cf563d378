/*
 * Builds the message consumer of a single topic for payload type T.
 */
namespace Garvovex.ServiceUtils.MessageQueue
{
    public interface IConsumerFactory
    {
        MessageConsumer<T> Create<T>(string topic);
    }
}
