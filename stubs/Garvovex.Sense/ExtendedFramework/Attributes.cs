// Stand-in for the maker's shared framework: the attributes the repository models carry.
using System;

namespace Garvovex.Sense.ExtendedFramework.Attributes
{
    /// <summary>Marks a member that belongs to the condensed (short) form of a repository entity.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public class InCondensedAttribute : Attribute
    {
    }

    /// <summary>Marks a setting whose change needs the service to bootstrap again.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public class RequiresBootstrapAttribute : Attribute
    {
    }
}
