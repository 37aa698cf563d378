// Stand-in for the maker's shared framework: IoC registration attributes. A class marked with one of them is
// registered by IoCAttributeRegistration (Container.cs) with that lifetime; unmarked classes get a new instance
// per dependency.
using System;

namespace Garvovex.Sense.Common.Ioc.Attributes
{
    /// <summary>One instance for the whole container.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class IoCSingletonAttribute : Attribute
    {
    }

    /// <summary>One instance per lifetime scope.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class IoCInstancePerLifetimeAttribute : Attribute
    {
    }
}
