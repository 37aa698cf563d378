using System;
using System.Threading;

namespace Garvovex.ServiceUtils.MessageQueue
{
    /// <summary>
    /// Consumes the messages of one topic; Signal wakes it when new messages arrived.
    /// </summary>
    public interface IMessageConsumer : IDisposable
    {
        int HandlerCount { get; }

        void RemoveHandler(SubscriptionToken token);

        void Signal();

        void Run(CancellationToken token);
    }
}
