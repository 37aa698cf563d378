/*
 * Turns an XML string into an object of type T.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IXmlHelper
    {
        T Deserialize<T>(string xml);
    }
}
