/*
 * Directory existence check; FileSystemManager returns false for a null or empty path.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IFileSystemManager
    {
        bool DirectoryExists(string path);
    }
}
