/*
 * Asynchronous handler for events of type T, obtained per event by TopicHandler.
 */
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    public interface IEventHandler<in T>
    {
        Task HandleEvent(T eventInfo);
    }
}
