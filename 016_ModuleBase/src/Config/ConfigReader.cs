/*
 * Builds a ListenerConfig from the application configuration section named ListenerConfig, whose
 * handler must yield a NameValueCollection for the cast to succeed.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace ModuleBase.Config
{
    public class ConfigReader
    {
        protected static NameValueCollection ReadSection(string section)
        {
            return (NameValueCollection)ConfigurationManager.GetSection(section);
        }

        public static ListenerConfig CreateListenerConfig()
        {
            var cfg = new ListenerConfig();
            cfg.Init(ReadSection("ListenerConfig"));
            return cfg;
        }
    }
}
