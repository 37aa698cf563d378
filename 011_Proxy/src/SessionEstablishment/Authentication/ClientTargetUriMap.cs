/*
 * Keeps short-lived mappings from random GUID strings to URIs, so that a URI can be passed around
 * by an opaque id. CreateTargetId stores the URI and starts a timer that removes the entry after
 * 30 minutes. GetAndRemoveTargetUri consumes an entry once, while GetTargetUri reads it and leaves
 * it in place. The dictionary is concurrent, so these calls and the expiry callback may run on
 * different threads.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Autofac.Features.OwnedInstances;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Timers;

namespace Proxy.SessionEstablishment.Authentication
{
    [IoCSingleton]
    public class ClientTargetUriMap : IClientTargetUriMap
    {
        public const int TARGET_ID_VALID_MINUTES = 30;

        private readonly Func<WrappedTimerParameters, Owned<IWrappedTimer>> _wrappedTimerFactory;
        private readonly ConcurrentDictionary<string, Uri> _targetUris = new ConcurrentDictionary<string, Uri>();

        public ClientTargetUriMap(Func<WrappedTimerParameters, Owned<IWrappedTimer>> wrappedTimerFactory)
        {
            if (wrappedTimerFactory == null) throw new ArgumentNullException(nameof(wrappedTimerFactory));

            _wrappedTimerFactory = wrappedTimerFactory;
        }

        public string CreateTargetId(Uri uri)
        {
            if (uri == null)
                return null;

            var id = Guid.NewGuid().ToString();
            // The id is a fresh GUID, so the update branch only runs on a collision, and then the
            // new URI wins.
            _targetUris.AddOrUpdate(id, uri, (i, u) => uri);

            // Declared before it is assigned so that the callback closure can dispose its own
            // timer after it fires.
            Owned<IWrappedTimer> timer = null;
            timer = _wrappedTimerFactory(new WrappedTimerParameters(TimeSpan.FromMinutes(TARGET_ID_VALID_MINUTES),
                TimeSpan.FromMilliseconds(-1), () =>
                {
                    try
                    {
                        Uri _;
                        // If GetAndRemoveTargetUri already consumed the id, TryRemove just returns
                        // false and nothing else changes.
                        _targetUris.TryRemove(id, out _);
                        timer.Dispose();
                    }
                    catch { }
                }, CancellationToken.None));

            return id;
        }

        public Uri GetAndRemoveTargetUri(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            Uri uri;
            return _targetUris.TryRemove(id, out uri)
                ? uri
                : null;
        }

        public Uri GetTargetUri(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            Uri uri;
            return _targetUris.TryGetValue(id, out uri)
                ? uri
                : null;
        }
    }
}
