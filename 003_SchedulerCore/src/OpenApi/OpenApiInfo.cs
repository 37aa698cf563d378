using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Resources;
using Newtonsoft.Json.Linq;

namespace Scheduler.Core.OpenApi
{
    /// <summary>
    /// Specs are loaded once per process from embedded resources and parsed anew on each request,
    /// so callers may modify the returned object freely.
    /// </summary>
    internal class OpenApiInfo : IOpenApiInfo
    {
        public enum InterfaceName
        {
            Master,
            Monitor,
            Slave
        }

        /// <summary>
        /// Lookup ignores case, matching the case-insensitive parse in AboutResource.
        /// </summary>
        private static readonly IDictionary<string, string> _openApiDocs = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
        static OpenApiInfo()
        {
            // Every enum member needs a matching embedded "OpenAPI_<name>.generated.json"; a
            // missing one throws from the static constructor and the type cannot be used at all.
            var projects = Enum.GetNames(typeof(InterfaceName));

            foreach (var p in projects)
            {
                _openApiDocs.Add(p, GetResource($"OpenAPI_{p}.generated.json", openApiSpec => openApiSpec.ReadToEnd()));
            }
        }

        public IList<string> GetInterfaces()
        {
            return Enum.GetNames(typeof(InterfaceName));
        }

        public JObject GetOpenApi(string interfaceName)
        {
            // Unknown names return null instead of throwing.
            return _openApiDocs.ContainsKey(interfaceName) ? JObject.Parse(_openApiDocs[interfaceName]) : null;
        }

        /// <summary>
        /// Very strange code indeed, but after a follow though:
        /// 1. Stream class follows a compatibility pattern described here https://learn.microsoft.com/en-us/dotnet/api/system.idisposable
        /// 2. Quote from aforementioned:
        ///     - In general, you should only call a type's Dispose method when you are finished using the object.
        ///       In addition, you should ensure that Dispose is not called while the object is in use by another thread. 
        ///       Failure to do so might result in unpredictable behavior for your application.
        ///     - Because Dispose is typically called when you have finished using an object, it is appropriate to omit the call 
        ///       to Dispose in destructors. In other words, the destructor should free unmanaged resources owned by the 
        ///       class and allow the automatic invocation of the destructor to implement the cleanup of managed resources.
        ///     - This design is suitable to avoid garbage collection because destructors are not called until garbage collection occurs.
        /// 3. Yeah, but no... that return instance IS free-ed.
        ///
        /// CA2202 has been analyzed and considered general advice, not applicable for this use-case.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times",
            Justification = "Not applicable as no ObjectDisposedException is thrown")]
        internal static T GetResource<T>(string name, Func<StreamReader, T> returnFunc)
        {
           
            var assembly = Assembly.GetExecutingAssembly();
            // Resource names are prefixed with the assembly name and the
            // "OpenApi.Generated.PublicOnly" folder path.
            var resourceName = $"{assembly.GetName().Name}.OpenApi.Generated.PublicOnly.{name}";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new MissingManifestResourceException(resourceName);
                }
                using (var reader = new StreamReader(stream))
                {
                    // The reader is disposed on return, so returnFunc must finish consuming the
                    // stream before it returns.
                    return returnFunc(reader);
                }
            }
        }
    }
}
