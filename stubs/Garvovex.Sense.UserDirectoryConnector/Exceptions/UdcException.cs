// Stand-in for the repository service's connector SDK: the exceptions a connector raises to the repository service.
using System;
using System.Globalization;
using System.Linq.Expressions;

namespace Garvovex.Sense.UserDirectoryConnector.Exceptions
{
    /// <summary>A connector error whose message is localized; Message holds it in the invariant culture.</summary>
    public class UdcException : Exception
    {
        public UdcException(Expression<Func<string>> resource) : this(new UdcLocalizedResource(resource))
        {
        }

        public UdcException(UdcLocalizedResource resource) : base(resource.Localize(CultureInfo.InvariantCulture))
        {
            Resource = resource;
        }

        public UdcLocalizedResource Resource { get; }

        public string LocalizedMessage(CultureInfo cultureInfo) => Resource.Localize(cultureInfo);
    }

    /// <summary>A setting value the user entered is not acceptable.</summary>
    public class InvalidUserInputException : UdcException
    {
        public InvalidUserInputException(Expression<Func<string>> resource) : base(resource)
        {
        }
    }

    /// <summary>The configured LDAP path is not a valid LDAP URL.</summary>
    public class InvalidLdapPathException : UdcException
    {
        public InvalidLdapPathException(UdcLocalizedResource resource) : base(resource)
        {
        }
    }
}
