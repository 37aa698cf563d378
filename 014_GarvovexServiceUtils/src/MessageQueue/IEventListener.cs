using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue
{
    /// <summary>
    /// Waits for notifications of new messages and calls back with their topic until cancelled.
    /// </summary>
    public interface IEventListener
    {
        Task Listen(Action<string> onNotification, CancellationToken token);
    }
}
