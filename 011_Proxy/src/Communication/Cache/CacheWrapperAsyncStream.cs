/*
 * Wraps the client stream so that each buffer written to the client is also copied into an
 * in-memory buffer. This lets a response be captured for the static content cache while it streams
 * out. GetContent returns the captured bytes and disposes the buffer, so it belongs after the
 * response has been fully written.
 */
using System;
using System.IO;
using System.Reflection;
using Proxy.Core.Connection;
using Proxy.Util;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.Cache
{
    public sealed class CacheWrapperAsyncStream : AsyncStream, ICacheWrapperAsyncStream
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly string _path;
        private readonly MemoryStream _cache;
        private readonly IQSLog _log;
        private readonly DisposeLock _disposeLock;
        private readonly IConnectionData _connectionData;

        public CacheWrapperAsyncStream(IEnvironmentWrapper environment, IQSLogManager logManager, IConnectionData connectionData) : base(environment, connectionData.ClientStream)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }

            if (connectionData == null)
            {
                throw new ArgumentNullException("connectionData");
            }

            _disposeLock = new DisposeLock();
            _connectionData = connectionData;
            // The request path is kept only for the log message in GetContent.
            _path = connectionData.Request.Headers.Path;
            _log = logManager.GetLogger(Facility.QPSCacheLogFacility, _declaringType);
            _cache = new MemoryStream();
        }

        public void Dispose()
        {
            if (_disposeLock.Disposed)
            {
                return;
            }

            _cache.Dispose();
        }

        public override void Write(byte[] buffer, int offset, int length, Action onComplete, Action<Exception> onError)
        {
                // The copy is taken before the asynchronous base write starts, so the cache holds
                // these bytes even if the client write later fails.
                _cache.Write(buffer, offset, length);
            base.Write(buffer, offset, length, onComplete, onError);
        }
        
        public byte[] GetContent()
        {
            // ToArray copies the bytes, so the returned array stays valid after the buffer is
            // disposed on the next line.
            var content = _cache.ToArray();
            Dispose();

            _log.DebugFormat(new QpsLogData(_connectionData), "Finalized and extracted content for resource {0} to be stored in static content cache", _path);
            
            return content;

        }
    }
}
