/*
 * Maps each model interface in the namespace of SchedulerService to a concrete class found by
 * name, so callers can look up the implementation behind an interface. The constructor scans the
 * assembly once and fills the map, and GetModelClassType only reads it afterwards. Construction
 * throws ModelException if a qualifying interface has no matching class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Scheduler.Domain.Exceptions;
using Scheduler.Domain.Model;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain
{
    public class ModelInformationProvider
    {
        private static string ModelNamespace { get; } = typeof(SchedulerService).Namespace;

        private readonly IDictionary<Type, Type> _interfaceToClassMap = new Dictionary<Type, Type>();

        public ModelInformationProvider()
        {
            BuildInterfaceToClassMap(typeof(SchedulerService).Assembly.GetTypes());
        }

        private void BuildInterfaceToClassMap(System.Type[] types)
        {
            foreach (var s in types
                .Where(t => ModelNamespace.Equals(t.Namespace) && t.IsInterface))
            {
                SetupInterfaceToClassMapping(s, types);
            }
        }

        private void SetupInterfaceToClassMapping(Type interfaceType, Type[] allTypes)
        {
            if (!interfaceType.IsInterface) return;
            if (_interfaceToClassMap.ContainsKey(interfaceType)) return;
            if (interfaceType.Namespace != ModelNamespace) return;
            // GetInterface matches by simple name, so any inherited interface named IModelObject
            // qualifies; interfaces without it stay unmapped and later resolve to null.
            if (!TypeInherits(interfaceType, ModelObjectInterfaceType)) return;

            // Drops the first character whatever it is: IUser gives User, and an interface named
            // Foo would look for oo.
            var expectedTypeName = interfaceType.Name.Substring(1); // chop off the first I in the name

            // Searches the whole assembly, not only the model namespace, with a case-insensitive
            // match; the first concrete class in GetTypes order wins.
            var implementationType = allTypes
                .FirstOrDefault(t =>
                    t.Name.Equals(expectedTypeName, StringComparison.OrdinalIgnoreCase)
                    && t.IsClass
                    && !t.IsAbstract);

            SetupVerify(implementationType != null, "No implementation candidate found for interface '{0}'", interfaceType.Name);

            _interfaceToClassMap[interfaceType] = implementationType;
        }

        private static void SetupVerify(bool condition, string message, params object[] args)
        {
            if (!condition)
            {
                throw new ModelException(string.Format(CultureInfo.InvariantCulture, message, args));
            }
        }

        private static bool TypeInherits(Type type, Type inheritedType)
        {
            return type.GetInterface(inheritedType.Name) != null;
        }

        public Type ModelObjectInterfaceType => typeof(IModelObject);

        public Type GetModelClassType(Type interfaceType)
        {
            // Classes and foreign interfaces pass through unchanged, while an unmapped model
            // interface returns null.
            if (!interfaceType.IsInterface) return interfaceType;
            if (interfaceType.Namespace != ModelNamespace) return interfaceType;
            Type result;
            return _interfaceToClassMap.TryGetValue(interfaceType, out result) ? result : null;
        }
    }
}
