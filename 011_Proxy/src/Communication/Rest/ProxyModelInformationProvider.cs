/*
 * Finds the model types by reflection over the assembly that holds ProxyService. It maps each
 * model interface to the concrete class that implements it. The constructor builds the whole map
 * once. After that, GetModelClassType and ModelClasses only read it, and ModelObjectInterfaceType
 * decides which interfaces qualify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autofac;

using Proxy.Api;
using Proxy.Domain;
using Proxy.Domain.Exceptions;
using Proxy.Domain.Model;
using Proxy.OpenApi;
using Proxy.Settings;

using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Serialization;

namespace Proxy.Communication.Rest
{
    [IoCSingleton]
    public class ProxyModelInformationProvider : IModelInformationProvider
    {
        private readonly string _modelNamespace;
        /// <summary>
        /// Filled only during construction. Keys are interfaces in ProxyService's namespace that
        /// extend IProxyModelObject, and values are their matched classes.
        /// </summary>
        private readonly IDictionary<Type, Type> _interfaceToClassMap = new Dictionary<Type, Type>();

        public ProxyModelInformationProvider()
        {
            _modelNamespace = typeof(ProxyService).Namespace;
            var types = typeof (ProxyService).Assembly.GetTypes();
            BuildInterfaceToClassMap(types);
        }

        public Type ModelObjectInterfaceType
        {
            get { return typeof(IProxyModelObject); }
        }

        public IEnumerable<Type> ModelClasses
        {
            get { return _interfaceToClassMap.Values; }
        }

        /// <summary>
        /// Non-interfaces and interfaces outside the model namespace pass through unchanged. A
        /// model-namespace interface with no mapping yields null.
        /// </summary>
        public Type GetModelClassType(Type interfaceType)
        {
            if (!interfaceType.IsInterface)
                return interfaceType;
            if (interfaceType.Namespace != _modelNamespace)
                return interfaceType;
            Type t;
            return _interfaceToClassMap.TryGetValue(interfaceType, out t) ? t : null;
        }

        private void BuildInterfaceToClassMap(Type[] types)
        {
            // Only interfaces declared in exactly the same namespace as ProxyService are
            // considered. Interfaces in sub-namespaces are skipped.
            foreach (var interfaceType in types.Where(t => _modelNamespace.Equals(t.Namespace) && t.IsInterface))
                SetupInterfaceToClassMapping(interfaceType, types);
        }

        private void SetupInterfaceToClassMapping(Type interfaceType, IEnumerable<Type> allTypes)
        {
            if (!interfaceType.IsInterface)
                return;
            // An interface already in the map is left alone, so its first mapping stands.
            if (_interfaceToClassMap.ContainsKey(interfaceType))
                return;
            if (interfaceType.Namespace != _modelNamespace)
                return;
            if (!TypeInherits(interfaceType, ModelObjectInterfaceType))
                return;
            //interface names must translate to class name by removing the initial I.
            string expectedTypeName = interfaceType.Name.Substring(1);
            // The name match ignores case and may find a class in any namespace of the assembly.
            // The first concrete class found wins, so IUser would take the first non-abstract
            // class named User.
            var type = allTypes.FirstOrDefault(t => t.Name.Equals(expectedTypeName, StringComparison.OrdinalIgnoreCase) && t.IsClass && !t.IsAbstract);
            // With no candidate, a ModelException is thrown and the constructor fails.
            SetupVerify(type != null, "No implementation candidate found for interface '{0}'", interfaceType.Name);
            _interfaceToClassMap[interfaceType] = type;
        }

        private static void SetupVerify(bool condition, string message, params object[] args)
        {
            if (!condition)
                throw new ModelException(string.Format(CultureInfo.InvariantCulture, message, args));
        }

        private static bool TypeInherits(Type type, Type inheritedType)
        {
            // Type.GetInterface matches by simple name only, so any implemented interface with the
            // same name as IProxyModelObject counts.
            return type.GetInterface(inheritedType.Name) != null;
        }
    }
}
