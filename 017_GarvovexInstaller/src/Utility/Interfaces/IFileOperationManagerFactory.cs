/*
 * Creates a file operation manager for one install folder and one backup folder.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IFileOperationManagerFactory
    {
        IFileOperationManager Create(string installLocation, string backupPath);
    }
}
