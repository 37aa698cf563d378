// Stand-in for the maker's shared framework: what a JSON serializer needs to know of a repository model (its
// marker interface and the concrete class of each model interface).
using System;
using System.Collections.Generic;

namespace Garvovex.Sense.Common.Serialization
{
    public interface IModelInformationProvider
    {
        Type ModelObjectInterfaceType { get; }
        IEnumerable<Type> ModelClasses { get; }
        Type GetModelClassType(Type interfaceType);
    }
}
