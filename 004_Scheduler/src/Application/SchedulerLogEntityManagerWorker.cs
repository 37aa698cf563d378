/*
 * Sends newly written scheduler log files to the repository's archive. CopyToArchive logs the
 * incoming paths, turns each one into a path relative to the scheduler log folder, and posts the
 * whole set in one repository call without awaiting it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.IO;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Application
{
    internal class SchedulerLogEntityManagerWorker : ILogEntityManagerWorker
    {
        private readonly IRepositoryClient _repositoryClient;
        private readonly ILogScope _log;
        private readonly string _logFileRoot;

        public SchedulerLogEntityManagerWorker(IRepositoryClient repositoryClient, ILogScope logScope, ISystemFolderInformation systemFolderInformation)
        {
            _repositoryClient = repositoryClient;

            _logFileRoot = systemFolderInformation.GetLogFolder();
            _log = logScope.SubScope(GetType());
        }

        public void CopyToArchive(params string[] newLogFiles)
        {
            _log.System.Debug(string.Format(CultureInfo.InvariantCulture, "Copying log files to archive ({0})", newLogFiles.AsCommaSeparatedString()));

            var filenames = GetFilenames(newLogFiles);
            // The returned task goes to Separate rather than being awaited, so CopyToArchive
            // returns before the post completes.
            _repositoryClient.PostArchiveSchedulerLogFile(filenames).Separate();
        }

        private string[] GetFilenames(IEnumerable<string> newLogFiles)
        {
            // Only the length of the prefix is used; it is never compared with the paths. With
            // root "/logs", the prefix "/logs/Scheduler" has 15 characters, so
            // "/logs/Scheduler/a.log" becomes "/a.log". A path shorter than the prefix makes
            // Substring throw.
            var logPathLength = Path.Combine(_logFileRoot, "Scheduler").Length;

            var clusterFiles = newLogFiles.Select(s => s.Substring(logPathLength)).ToArray();
            return clusterFiles;
        }
    }
}
