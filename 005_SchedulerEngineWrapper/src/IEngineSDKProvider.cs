/*
 * Creates engine sessions for an engine URI and type, either as a service or for a given user.
 */
using System;
using System.Threading.Tasks;

using Scheduler.Domain.Model;

namespace Scheduler.EngineWrapper
{
	public interface IEngineSDKProvider
	{
		Task<IEngineSDK> CreateAsService(Uri engineUri, string type);

		Task<IEngineSDK> Create(IUserInfo user, Uri engineUri, string type);
	}
}
