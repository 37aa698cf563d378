/*
 * Stores incoming app streams as files with random names under a fixed folder of the file provider
 * and deletes them on request. The constructor first purges that folder, limited by a 10-second
 * cancellation timer, and sets a reset event when the purge ends. Store and remove wait on that
 * event before touching files. The directory is recreated on demand if it is missing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using static Garvovex.ServiceUtils.Logging.LoggingProvider;

namespace AppDistributionService.Persistence
{
    internal class FileStorageAdapter : IFileStorageAdapter
    {
        private const string DISTRIBUTING_APPS_FOLDER = "DistributedApps";
        /// <summary>
        /// Used both as seconds for the purge timer and as the int passed to
        /// ManualResetEventSlim.Wait, which treats it as milliseconds.
        /// </summary>
        private const int PURGING_TIMEOUT_IN_SECONDS = 10;

        private readonly IFileProvider _fileProvider;
        private readonly ManualResetEventSlim _manualResetEventSlim = new ManualResetEventSlim(false);
        /// <summary>
        /// The log category comes from the type argument, so these entries appear under that type's
        /// name.
        /// </summary>
        private readonly ILogger _logger = CreateLogger<AppDistributionService.Elastic.Collections.CollectionsClient>();
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public FileStorageAdapter(IFileProvider fileProvider)
        {
            _fileProvider = fileProvider ?? throw new ArgumentNullException(nameof(fileProvider));

            // The timer starts before Purge so the ten seconds cover the whole purge; cancellation
            // is only checked between files.
            _tokenSource.CancelAfter(TimeSpan.FromSeconds(PURGING_TIMEOUT_IN_SECONDS));

            Purge();
        }

        public async Task<IFileInfo> StoreFileAsync(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            // Purge runs synchronously in the constructor and sets the event in its finally block,
            // so this wait normally returns at once.
            _manualResetEventSlim.Wait(PURGING_TIMEOUT_IN_SECONDS);

            // Opening a FileStream in a missing directory throws DirectoryNotFoundException, so
            // the folder is recreated first.
            RestoreDistributingFolderIfNecessary();

            var fileInfo = GetAppStoringPath();
            _logger.LogDebug("Downloading app with Id {app} to {path}", fileInfo.Name, fileInfo.PhysicalPath);
            // FileMode.Create would overwrite an existing file, but each name is a new GUID.
            using (var fs = new FileStream(fileInfo.PhysicalPath, FileMode.Create))
            {
                await stream.CopyToAsync(fs);
            }
            _logger.LogDebug("App {app} downloaded and stored as {path}", fileInfo.Name, fileInfo.PhysicalPath);

            // The file info is fetched again by name so it describes the file that now exists, not
            // the one obtained before writing.
            return GetAppStoringPath(fileInfo.Name);
        }

        public void RemoveFile(IFileInfo fileInfo)
        {
            if (fileInfo == null) throw new ArgumentNullException(nameof(fileInfo));

            _manualResetEventSlim.Wait(PURGING_TIMEOUT_IN_SECONDS);

            // Directories and missing files are skipped, yet the removal is still logged.
            if (!fileInfo.IsDirectory && fileInfo.Exists)
            {
                File.Delete(fileInfo.PhysicalPath);
            }
            _logger.LogInformation("App file {name} was removed.", fileInfo.Name);
        }

        private IFileInfo GetAppStoringPath(string fileName = null)
        {
            // With no name, a new GUID becomes the file name inside the storage folder.
            return _fileProvider.GetFileInfo(Path.Combine(DISTRIBUTING_APPS_FOLDER, fileName ?? Guid.NewGuid().ToString()));
        }

        private void RestoreDistributingFolderIfNecessary()
        {
            var directory = _fileProvider.GetFileInfo(DISTRIBUTING_APPS_FOLDER);
            if (!directory.Exists)
            {
                Directory.CreateDirectory(directory.PhysicalPath);
            }
        }

        private void Purge()
        {
            try
            {
                var allFiles = _fileProvider.GetDirectoryContents(DISTRIBUTING_APPS_FOLDER);
                // A missing folder means there is nothing to purge.
                if (allFiles.Exists)
                {
                    foreach (var fi in allFiles)
                    {
                        _tokenSource.Token.ThrowIfCancellationRequested();
                        File.Delete(fi.PhysicalPath);
                        _logger.LogInformation("File " + fi.Name + " was removed during purge action.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("File storage purging was cancelled due to timeout");
            }
            catch (Exception ex)
            {
                // Any other error stops the purge at that file, and the remaining files stay in
                // place.
                _logger.LogError(ex, "File storage purging went bad: " + ex.Message);
            }
            finally
            {
                // Setting the event in finally releases waiting callers whether the purge
                // finished, timed out or failed.
                _manualResetEventSlim.Set();
            }

        }
    }
}
