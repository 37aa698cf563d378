using ModuleBase;

namespace SessionModule
{
    /// <summary>
    /// Example host of an external session module: mono SessionModule.exe -port=9443 -thumbprint=HASH
    /// </summary>
    public static class Program
    {
        private const int DefaultPort = 9443;

        public static void Main(string[] args)
        {
            RESTHost.StartStandalone("SessionModule", new SessionModuleService(), new ArgsHandler(DefaultPort, args));
        }
    }
}
