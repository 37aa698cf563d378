/*
 * Kinds of change a FileAction applies to its target file.
 */
namespace Garvovex.Installer.Domain.Entity
{
    public enum FileActionType
    {
        Replace,
        Add,
        Delete
    }
}
