/*
 * Loads MIME types from the repository service over REST and keeps the file extensions whose MIME
 * type contains "font". LoadMimeTypes only fires a delayed trigger. The actual fetch runs later in
 * LoadMimeTypesInternal, after loadDelay milliseconds (1000 by default). The result is announced
 * through LoadSuccessful or LoadFailed. IsFontFile reads a dictionary that each successful load
 * replaces as a whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

using Proxy.Communication.Rest;
using Proxy.Core;
using Proxy.Util;

using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Triggers;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.Settings
{
    [IoCSingleton]
    public sealed partial class MimeTypeHandler : IMimeTypeHelper, IMimeTypeLoader, IDisposable
    {
        public event EventHandler LoadSuccessful;

        public event EventHandler LoadFailed;

        private readonly DelayedTrigger _pendingMimeTypeChangesTrigger;

        private readonly IQrsRestClient _qrsRestClient;

        private readonly IQSLog _systemLog;

        private readonly IQSLog _serviceLog;

        /// <summary>
        /// Starts empty, so IsFontFile returns false for everything until a load succeeds; keys
        /// carry a leading dot.
        /// </summary>
        private IDictionary<string, string> _fontMimeTypes = new Dictionary<string, string>();

        public MimeTypeHandler(IQSLogManager logManager, Func<Uri, IQrsRestClient> qrsRestClientProvider, int loadDelay = 1000)
        {

            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }

            if (qrsRestClientProvider == null)
            {
                throw new ArgumentNullException(nameof(qrsRestClientProvider));
            }
            _serviceLog = logManager.GetLogger(Facility.Service, GetType());
            _systemLog = logManager.GetLogger(Facility.System, GetType());
            // The client is bound to localhost on port 4242 over HTTPS, and the same client is
            // reused by every load.
            _qrsRestClient = qrsRestClientProvider.Invoke(new UriBuilder(Uri.UriSchemeHttps, "localhost", 4242).Uri);
            _pendingMimeTypeChangesTrigger = new DelayedTrigger(CancellationToken.None, TimeSpan.FromMilliseconds(loadDelay), LoadMimeTypesInternal);
        }

        public void LoadMimeTypes()
        {
            _pendingMimeTypeChangesTrigger.Trig();
        }

        /// <summary>
        /// The extension must include the dot, for example ".woff". The default Dictionary comparer
        /// makes the match case-sensitive, and ContainsKey throws on null.
        /// </summary>
        public bool IsFontFile(string extension)
        {
            return (_fontMimeTypes.ContainsKey(extension));
        }

        private void LoadMimeTypesInternal()
        {
            try
            {
                var allLoadedMimeTypes = new Dictionary<string, string>();

                _qrsRestClient.GetMimeTypes()
                    .ToList()
                    .ForEach(mimeType =>
                    {
                        string tempMimeTypeValue = mimeType.Mime;

                        // Extensions arrive comma-separated, so "woff,woff2" with mime "font/woff"
                        // yields the keys ".woff" and ".woff2". A later MIME type that lists the
                        // same extension overwrites the earlier one.
                        mimeType.Extensions.Split(',')
                            .ForEach(ext => { allLoadedMimeTypes["." + ext] = tempMimeTypeValue; });
                    });

                // The filtered dictionary is built in full before the field is assigned, so a
                // reader sees either the previous set or the new one, never a half-filled map.
                _fontMimeTypes = allLoadedMimeTypes
                    .Where(kvp => kvp.Value.Contains("font"))
                    .ToDictionary(k => k.Key, v => v.Value);

                LoadSuccessful?.Invoke(this, EventArgs.Empty);

            }
            catch (Exception e)
            {
                // A WebException gets wording about the repository being unreachable; any other
                // exception is reported as an error while contacting it.
                string eMessage = e is WebException ? "Could not contact local repository to retrieve " : "Error when contacting local repository to retrieve ";
                eMessage += "MimeType";

                _systemLog.Warn(eMessage, e);

                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.StartupAuthetication,
                    eMessage, e.HResult, e.Message);

                // On failure _fontMimeTypes is left as it was, so the last successful set stays in
                // use.
                LoadFailed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            _pendingMimeTypeChangesTrigger.Dispose();
        }
    }
}
