/*
 * Event data that wraps a queue item of any type T with a flag saying whether that item timed out.
 * Both values are fixed at construction.
 */
using System;

namespace Scheduler.EngineWrapper.EventArguments
{
	public class NotifyingQueueEventArgs<T> : EventArgs
	{
		public T Item { get; private set; }

		public bool HasTimedOut { get; private set; }

		public NotifyingQueueEventArgs(T item, bool hasTimedOut)
		{
			this.Item = item;
			this.HasTimedOut = hasTimedOut;
		}
	}
}
