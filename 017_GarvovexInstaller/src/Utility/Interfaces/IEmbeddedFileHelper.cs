namespace Garvovex.Installer.Utility.Interfaces
{
    /// <summary>The files embedded in the update package.</summary>
    public interface IEmbeddedFileHelper
    {
        string ReadText(string resourceName);
        void WriteToFile(string resourceName, string path);
    }
}
