/*
 * Content library kinds, numbered implicitly from zero in declaration order.
 */
namespace Proxy.Domain.Model
{
    public enum ContentLibraryType
    {
        ContentLibrary,
        AppContent,
        SharedContent,
        Extension
    }
}
