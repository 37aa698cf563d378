/*
 * Serves OpenAPI documents embedded in the assembly, one for each InterfaceName member. The static
 * constructor reads each document's JSON text once through GetResource into a dictionary keyed by
 * member name. GetOpenApi parses a fresh JObject from that text on every call, so callers may
 * modify the result without affecting later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;

using Newtonsoft.Json.Linq;

namespace Proxy.OpenApi
{
    internal class OpenApiInfo : IOpenApiInfo
    {
        public enum InterfaceName
        {
            Main,
            Personal,
        }

        private static readonly IDictionary<string, string> _openApiDocs;

        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
        static OpenApiInfo()
        {
            // Keys compare case-insensitively, so GetOpenApi("main") finds the Main document.
            _openApiDocs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var interfaceName in Enum.GetNames(typeof(InterfaceName)))
            {
                // For Main the resource name becomes "OpenAPI_Main.generated.json"; a missing
                // resource throws here and, coming from a static constructor, surfaces as a
                // TypeInitializationException on first use of the class.
                _openApiDocs.Add(interfaceName, GetResource(
                    "OpenAPI_" + interfaceName + ".generated.json",
                    (openApiSpec) => openApiSpec.ReadToEnd()));
            }
        }

        public IList<string> GetInterfaces()
        {
            return Enum.GetNames(typeof(InterfaceName));
        }

        public JObject GetOpenApi(string interfaceName)
        {
            if (_openApiDocs.ContainsKey(interfaceName))
            {
                return JObject.Parse(_openApiDocs[interfaceName]);
            }
            // Unknown names yield null rather than an exception.
            return null;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not applicable as no ObjectDisposedException is thrown")]
        internal static T GetResource<T>(string name, Func<StreamReader, T> returnFunc)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // Example: if the assembly is named Proxy, the full path is
            // "Proxy.OpenApi.Generated.PublicOnly.OpenAPI_Main.generated.json".
            string path = executingAssembly.GetName().Name + ".OpenApi.Generated.PublicOnly." + name;
            using (Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(path))
            {
                if (manifestResourceStream == null)
                    throw new MissingManifestResourceException(path);
                using (StreamReader openApiSpec = new StreamReader(manifestResourceStream))
                {
                    // returnFunc runs while both streams are open; its result must not need the
                    // reader afterwards, since both are disposed when the using blocks end.
                    return returnFunc(openApiSpec);
                }
            }
        }
    }
}
