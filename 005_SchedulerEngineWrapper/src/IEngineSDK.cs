/*
 * Engine session contract that extends IRpcConnection and IDisposable. It checks liveness and
 * product, and opens an app to get an IQixObject. Its integer handle is what ClearAllAsync,
 * ReloadAsync and SaveAsync take, while a reload is tracked or cancelled through an AsyncHandle.
 */
using System;
using System.Threading.Tasks;
using Garvovex.Sense.JsonRpc;
using Scheduler.EngineWrapper.Model;

namespace Scheduler.EngineWrapper
{
	public interface IEngineSDK : IRpcConnection, IDisposable
	{
		Task<bool> IsAlive();

		Task<string> GetQTProductAsync();

		Task<IQixObject> OpenAppAsync(string appId, string userName = "", string password = "", string serial = "", bool noData = false);

		Task ClearAllAsync(int handle, bool lockedAlso = false, string stateName = null);

		Task<ReloadResult> ReloadAsync(int handle, AsyncHandle asyncHandle, ReloadParams reloadParams);

		Task SaveAsync(int handle, string fileName);

		/// <summary>
		/// Cancelling comes in a blocking form and an awaitable form.
		/// </summary>
		void CancelReload();

		Task CancelReloadAsync();

		Task<ProgressData> GetProgressAsync(AsyncHandle asyncHandle);
	}
}
