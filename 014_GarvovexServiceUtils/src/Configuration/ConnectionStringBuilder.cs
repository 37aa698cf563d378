/*
 * Builds a semicolon-separated key=value string from the direct children of a configuration
 * section. It lowercases the first letter of each key and can pass each value through a callback
 * that receives the key and the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Garvovex.ServiceUtils.Configuration
{
    public class ConnectionStringBuilder
    {
        public ConnectionStringBuilder(IConfiguration config, Func<string, string, string> valuePreProcessor = null)
        {
            // Children Host=db and Port=5432 give "host=db;port=5432". A null config gives a null
            // ConnectionString, and a section with no children gives an empty string.
            ConnectionString = config == null ? null : string
                .Join(";",
                config.GetChildren()
                    .Select(kp => valuePreProcessor == null ? (dynamic)kp : new KeyValuePair<string, string>(kp.Key, valuePreProcessor(kp.Key, kp.Value)))
                    .Select(kp => (string)$"{char.ToLowerInvariant(kp.Key[0])}{kp.Key.Substring(1)}={kp.Value}")
                );
        }

        public string ConnectionString { get; }
    }
}
