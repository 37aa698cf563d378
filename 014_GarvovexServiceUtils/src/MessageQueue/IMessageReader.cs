using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue
{
    /// <summary>
    /// Takes the next message of a topic from the store, hands it to the handler and removes it
    /// once the handler succeeded. Returns null when no message is waiting.
    /// </summary>
    public interface IMessageReader<T> : IDisposable
    {
        Task<Message<T>> ProcessMessage(Func<Message<T>, Task> handler, CancellationToken token);
    }
}
