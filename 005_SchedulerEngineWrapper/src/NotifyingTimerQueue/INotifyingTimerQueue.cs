/*
 * Queue contract in which each enqueued item carries its own lifetime.
 */
using System;

namespace Scheduler.EngineWrapper.NotifyingTimerQueue
{
	public interface INotifyingTimerQueue<T>
	{
		int Count { get; }

		void Enqueue(T item, TimeSpan itemLifetime);

		T Dequeue();

		T Peek();
	}
}
