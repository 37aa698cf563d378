/*
 * Contract for reloading an App. Start and Abort are awaitable and Release is not. Progress is
 * reported through queued, started, completed, failed and aborted events, with a failure carrying
 * a code and a message.
 */
using System;
using System.Threading.Tasks;

using Scheduler.Domain.Model;
using Scheduler.EngineWrapper.EventArguments;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.EngineWrapper
{
	public interface IReloadProvider
	{
		event EventHandler<EventArgs> ReloadCompleted;
		event EventHandler<ReloadFailedEventArgs> ReloadFailed;
		event EventHandler<EventArgs> ReloadStarted;
		event EventHandler<EventArgs> ReloadQueued;
		event EventHandler<EventArgs> ReloadAborted;

        /// <summary>
        /// This event carries a plain string, not an EventArgs subclass.
        /// </summary>
        event EventHandler<string> ScriptLogArchiveRequest;

		Task Start(App app);

		Task Abort();

		void Release();
	}
}
