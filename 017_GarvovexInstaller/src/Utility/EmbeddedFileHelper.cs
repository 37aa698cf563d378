using System.IO;
using System.Reflection;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    /// <summary>
    /// Reads the resources embedded in the installer's own assembly (the update package exe), by their
    /// exact resource name.
    /// </summary>
    public class EmbeddedFileHelper : IEmbeddedFileHelper
    {
        private readonly Assembly _assembly = typeof(EmbeddedFileHelper).Assembly;

        /// <summary>Null when no such resource is embedded.</summary>
        public string ReadText(string resourceName)
        {
            using (var stream = _assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        public void WriteToFile(string resourceName, string path)
        {
            using (var stream = _assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("The package holds no file " + resourceName, resourceName);
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                using (var file = File.Create(path))
                    stream.CopyTo(file);
            }
        }
    }
}
