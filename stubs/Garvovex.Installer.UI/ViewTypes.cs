// Stand-in for the installer's desktop UI assembly (absent, not rebuilt): the views it can open.
namespace Garvovex.Installer.UI.Enums
{
    public enum ViewTypes
    {
        Help,
        Install,
        Failure
    }
}
