/*
 * Contract for handing out connection handles per user and type, reporting active and queued
 * counts, and changing the connection limit, timeout and engine URI.
 */
using System;

using Scheduler.Domain.Model;

namespace Scheduler.EngineWrapper
{
	public interface IEngineConnectionManager
	{
		int ActiveConnections { get; }

		int QueuedConnectionRequests { get; }

		void UpdateSchedulerConfiguration(int? maxEngineConnections, TimeSpan? getConnectionTimeout);

		void UpdateEngineConfiguration(Uri engineUri);

		IEngineConnectionHandle GetConnectionHandle(IUserInfo user, string type);
	}
}
