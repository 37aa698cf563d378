/*
 * Asks a REST service on the local machine to archive proxy log files. CopyToArchive rejects any
 * path that is not under the proxy log folder and turns the rest into paths relative to that
 * folder. It then obtains a client for a fixed local HTTPS address and fires an asynchronous
 * archive request whose failure is only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Proxy.Communication.Rest;
using Proxy.Core;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.IO;
using Garvovex.Sense.Logging;

namespace Proxy.Util
{
	public class LogEntityManagerWorker : ILogEntityManagerWorker
	{
		public LogEntityManagerWorker(
			Func<Uri, IQrsRestClient> qrsRestClientProvider,
			IQSLogManager logManager,
			ISystemFolderInformation systemFolderInformation)
		{
			_qrsRestClientProvider = qrsRestClientProvider;
			_logFileRoot = systemFolderInformation.GetLogFolder();
			_log = logManager.GetLogger(Facility.ProxyHttpStackRunner, GetType());
			_logFilePath = Path.Combine(_logFileRoot, PROXY_FOLDER_NAME);
		}

		public void CopyToArchive(params string[] newLogFiles)
		{
			_log.Debug(() =>
				string.Format(CultureInfo.InvariantCulture, "Copying log files to archive ({0})",
					newLogFiles.AsCommaSeparatedString()));

			// The prefix check ignores case; passing it also guarantees each path is at least as
			// long as the folder path, so the Substring in GetFilenames cannot go out of range.
			var illegalFiles = newLogFiles.Where(s => !s.StartsWith(_logFilePath, StringComparison.OrdinalIgnoreCase)).ToArray();
			if (illegalFiles.Any())
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "logfiles was not correct to be used by this method '{0}' did not contain the file root '{1}' ", string.Join(",", illegalFiles), _logFilePath));
			}

			var filenames = GetFilenames(newLogFiles);
			var restClient = GetRestClient();

			// Success needs no action; an error is logged together with the file list and is not
			// rethrown to the caller.
			var handler = new AsyncHandler(
				() => { },
				e => LogException(filenames, e));
			restClient.ArchiveLogFiles(handler, filenames);
		}

		private IQrsRestClient GetRestClient()
		{
			return _qrsRestClientProvider(GetLocalQrsUri());
		}

		private Uri GetLocalQrsUri()
		{
			var builder = new UriBuilder("https", "localhost", 4242);
			return builder.Uri;
		}

		private void LogException(string[] filenames, Exception exception)
		{
			_log.Error("Error when archiving log files (" + string.Join(", ", filenames) + ")", exception);
		}

		private string[] GetFilenames(IEnumerable<string> newLogFiles)
		{
			//Returns the relative path, in relation to the Proxy log folder
			var logPathLength = Path.Combine(_logFileRoot, PROXY_FOLDER_NAME).Length;
			// With a log root of C:\Logs the folder path is C:\Logs\Proxy (13 characters), so
			// C:\Logs\Proxy\Trace\a.txt becomes \Trace\a.txt, keeping the leading separator.
			return newLogFiles.Select(s => s.Substring(logPathLength)).ToArray();
		}

		private readonly Func<Uri, IQrsRestClient> _qrsRestClientProvider;
		private readonly IQSLog _log;
		private readonly string _logFileRoot;
		private const string PROXY_FOLDER_NAME = "Proxy";
		private readonly string _logFilePath;
	}
}
