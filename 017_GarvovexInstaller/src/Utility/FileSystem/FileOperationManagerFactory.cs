/*
 * Gives each caller a new FileOperationManager with an empty action list, for the given install
 * and backup folders.
 */
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.FileSystem
{
    public class FileOperationManagerFactory : IFileOperationManagerFactory
    {
        public IFileOperationManager Create(string installLocation, string backupPath)
        {
            return new FileOperationManager(installLocation, backupPath);
        }
    }
}
