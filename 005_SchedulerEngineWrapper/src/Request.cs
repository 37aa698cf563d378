/*
 * Extends the JSON-RPC request with a process-wide map from caller-chosen async handle strings to
 * request Ids, so that a later call can find which request a handle belongs to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Garvovex.Sense.JsonRpc;

namespace Scheduler.EngineWrapper
{
    internal class Request : Garvovex.Sense.JsonRpc.Request
    {
        private static readonly ConcurrentDictionary<string, int> _userHandles = new ConcurrentDictionary<string, int>();

        internal void SetHandle(AsyncHandle asyncHandle)
        {
            // Handles longer than 40 characters are rejected; a Guid string, which is what
            // ReloadProvider uses, is 36 characters.
            if (asyncHandle.Handle.Length > 40)
            {
                throw new ArgumentException("Too long (max length is 40)", nameof(asyncHandle));
            }

            // Reusing a handle overwrites the earlier mapping, so the latest request with that
            // handle wins.
            _userHandles.AddOrUpdate(asyncHandle.Handle, Id, (s, i) => Id);
        }

        internal static int GetRequestId(AsyncHandle asyncHandle)
        {
            if (!_userHandles.TryGetValue(asyncHandle.Handle, out int requestId))
            {
                throw new Exception("UserHandle undefined: " + asyncHandle.Handle);
            }
            return requestId;
        }

        public Request(AsyncHandle asyncHandle, int wsHandle, string wsMethod, IEnumerable<string> argumentNames = null, params object[] arguments) : this(wsHandle, wsMethod, argumentNames, arguments)
        {
            // A null handle simply skips registration.
            if (asyncHandle != null)
            {
                SetHandle(asyncHandle);
            }
        }

        public Request(int wsHandle, string wsMethod, IEnumerable<string> argumentNames = null, params object[] arguments) : base(wsHandle, wsMethod, argumentNames, arguments)
        {
        }
    }
}
