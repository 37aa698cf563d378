/*
 * Declares a load call whose outcome is signalled through the LoadSuccessful or LoadFailed event
 * rather than returned.
 */
using System;

namespace Proxy.Settings
{
    public interface IMimeTypeLoader
    {
        void LoadMimeTypes();
        event EventHandler LoadSuccessful;
        event EventHandler LoadFailed;
    }
}
