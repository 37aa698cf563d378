/*
 * Contract for a handle to one engine connection. Callers request a connection, abort it while
 * queued, or release it, read Status and EngineSdk, and follow status changes through
 * EngineConnectionUpdate.
 */
using System;

using Scheduler.EngineWrapper.EventArguments;

namespace Scheduler.EngineWrapper
{
	public interface IEngineConnectionHandle
	{
		#region Events

		event EventHandler<EngineConnectionEventArgs> EngineConnectionUpdate;

		#endregion Events

		#region Properties

		Guid Id { get; }

		EngineConnectionInfoStatus Status { get; }

		IEngineSDK EngineSdk { get; }
		#endregion Properties

		#region Methods

		void RequestConnection();

		bool AbortIfQueued();

		void ReleaseConnection();

		bool HasActiveConnection();

		#endregion Methods
	}
}
