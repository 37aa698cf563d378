using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    /// <summary>
    /// An event handler bound to the topic whose messages it handles.
    /// </summary>
    public interface ITopicHandler<in T>
    {
        string Topic { get; }

        Task HandleEvent(T eventInfo);
    }
}
