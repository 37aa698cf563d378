/*
 * Supplies the known topic names and the topic handlers for a payload type T.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    public interface ITopicHandlerProvider
    {
        IEnumerable<string> GetTopics();

        IEnumerable<ITopicHandler<T>> GetTopicHandlers<T>() where T : class;
    }
}
