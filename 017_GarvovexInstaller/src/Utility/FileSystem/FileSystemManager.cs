/*
 * Checks that a directory exists; a null or empty path yields false without querying the file
 * system.
 */
using System.IO;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.FileSystem
{
    public class FileSystemManager : IFileSystemManager
    {
        public bool DirectoryExists(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }
    }
}
