/*
 * Declares a yes-or-no check of whether a file extension string is a font file.
 */
namespace Proxy.Settings
{
    public interface IMimeTypeHelper
    {
        bool IsFontFile(string extension);
    }
}
