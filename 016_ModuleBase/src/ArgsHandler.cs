/*
 * Parses command-line switches of the form -key=value or /key into a map of lowercase keys, then
 * takes the HTTPS port from a "p" or "port" switch, falling back to the caller's default. The port
 * and the thumbprint switch are read through properties, and any other switch through GetVal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ModuleBase
{
    public class ArgsHandler
    {
        private readonly int _port;
        private readonly IDictionary<string, string> _params;

        public int HttpsPort
        {
            get { return _port; }
        }

        public string Thumbprint
        {
            get { return GetVal("thumbprint"); }
        }

        public ArgsHandler(int defaultPort, params string[] args)
        {
            _params = new Dictionary<string, string>();
            foreach (string param in args)
            {
                int idx = param.IndexOf("=", StringComparison.OrdinalIgnoreCase);
                // Example: "-Port=8443" gives key "port" with value "8443", and "/verbose" gives
                // key "verbose" with value "".
                string key = (idx == -1) ? param : param.Substring(0, idx);
                if (key[0] == '/' || key[0] == '-')
                {
                    key = key.Substring(1);
                }
                key = key.ToLowerInvariant();
                // A repeated key keeps the last value given.
                _params[key] = (idx == -1) ? "" : param.Substring(idx + 1);
            }

            int port;
            if (int.TryParse(GetVal("p", "port"), out port))
            {
                if (port < 1 || port > 65535)
                {
                    throw new ArgumentOutOfRangeException("Invalid ListenerPort " + port.ToString(CultureInfo.InvariantCulture) + " (must be between 1 and 65535, inclusive)");
                }
                _port = port;
            }
            else
            {
                _port = defaultPort;
            }
        }

        /// <summary>
        /// Keys are compared exactly, so synonyms must be passed in lowercase to match the stored
        /// keys. Returns the value of the first synonym present, or null if none is present.
        /// </summary>
        public string GetVal(params string[] synonyms)
        {
            foreach (string key in synonyms)
            {
                if (_params.ContainsKey(key))
                {
                    return _params[key];
                }
            }
            return null;
        }
    }
}
