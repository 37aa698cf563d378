/*
 * Lets callers act on an opened IQixObject directly. Each method forwards to the object's own
 * EngineSDK with the handle from its Properties, so the handle and the connection always come from
 * the same object.
 */
using System.Threading.Tasks;
using Scheduler.EngineWrapper.Model;

namespace Scheduler.EngineWrapper
{
    static class EngineSDKExtensions
    {
        public static Task ClearAllAsync(this IQixObject qixObject, bool lockedAlso = false, string stateName = null)
        {
            return qixObject.EngineSDK.ClearAllAsync(qixObject.Properties.Handle, lockedAlso, stateName);
        }

        public static Task<ReloadResult> ReloadAsync(this IQixObject qixObject, AsyncHandle asyncHandle,
            ReloadParams reloadParams)
        {
            return qixObject.EngineSDK.ReloadAsync(qixObject.Properties.Handle, asyncHandle, reloadParams);
        }

        public static Task SaveAsync(this IQixObject qixObject, string fileName)
        {
            return qixObject.EngineSDK.SaveAsync(qixObject.Properties.Handle, fileName);
        }
    }
}
