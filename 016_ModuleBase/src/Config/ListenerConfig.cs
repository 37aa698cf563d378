/*
 * Holds listener settings and composes them into an HTTP listener prefix URL. Init fills every
 * property from a name/value collection, and ListenerPrefix recombines the values on each read.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;

namespace ModuleBase.Config
{
    public class ListenerConfig
    {
        private int _listenerPort;

        public int ListenerPort
        {
            get { return _listenerPort; }
            set
            {
                if (value < 1 || value > 65535)
                {
                    throw new ArgumentOutOfRangeException("Invalid ListenerPort " + value.ToString(CultureInfo.InvariantCulture) + " (must be between 1 and 65535, inclusive)");
                }
                _listenerPort = value;
            }
        }

        public bool SslListener { get; set; }

        private string _rootPath;
        public string RootPath
        {
            get { return _rootPath; }
            set
            {
                _rootPath = value;
                // Example: "api" becomes "/api/" and "/" stays "/"; a null value throws at
                // StartsWith.
                if (!_rootPath.StartsWith(@"/", StringComparison.OrdinalIgnoreCase))
                    _rootPath = @"/" + _rootPath;
                if (!_rootPath.EndsWith(@"/", StringComparison.OrdinalIgnoreCase))
                    _rootPath += @"/";
            }
        }

        public string ListenerPrefix
        {
            get { 
                return (this.SslListener ? "https" : "http") + "://"
                + Dns.GetHostEntry(new Uri("http://localhost").DnsSafeHost).HostName.ToLower(CultureInfo.InvariantCulture)
                + ":" + ListenerPort.ToString(CultureInfo.InvariantCulture)
                + RootPath; 
            }
        }

        public string CertificateThumbprint { get; set; }

        public void Init(NameValueCollection settings)
        {
            // Int32.Parse and Boolean.Parse throw when a key is missing or malformed, and the port
            // goes through the range-checked setter, so 0 or 70000 throws.
            ListenerPort = Int32.Parse(settings["listenerPort"], CultureInfo.InvariantCulture);
            SslListener = Boolean.Parse(settings["sslListener"]);
            RootPath = settings["rootPath"];
            CertificateThumbprint = settings["certificateThumbprint"];
        }
    }
}
