// Stand-in for the maker's shared framework: the parts of a SAML identity provider's metadata (an EntityDescriptor
// document) that a service provider uses: its single sign-on and single logout locations and signing certificates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Garvovex.Sense.Common.Communication.SAML
{
    public interface IEntityDescriptor
    {
        string HttpRedirectLocation { get; }
        string HttpPostLocation { get; }
        string HttpRedirectLocationSingleLogout { get; }
        IList<X509Certificate2> SigningCertificates { get; }
    }

    public interface IEntityDescriptorFactory
    {
        /// <summary>Parses metadata given as XML text or as base64 of it; slo asks for the single logout location too.</summary>
        IEntityDescriptor Create(string metadata, bool slo);
    }

    public class MultipleIdpSsoDescriptorException : Exception
    {
        public MultipleIdpSsoDescriptorException(string message) : base(message)
        {
        }
    }

    public class EntityDescriptor : IEntityDescriptor
    {
        public string HttpRedirectLocation { get; set; }
        public string HttpPostLocation { get; set; }
        public string HttpRedirectLocationSingleLogout { get; set; }
        public IList<X509Certificate2> SigningCertificates { get; set; } = new List<X509Certificate2>();
    }

    public class EntityDescriptorFactory : IEntityDescriptorFactory
    {
        private const string Metadata = "urn:oasis:names:tc:SAML:2.0:metadata";
        private const string XmlDsig = "http://www.w3.org/2000/09/xmldsig#";
        private const string RedirectBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        private const string PostBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

        public IEntityDescriptor Create(string metadata, bool slo)
        {
            var text = metadata.TrimStart().StartsWith("<", StringComparison.Ordinal)
                ? metadata
                : Encoding.UTF8.GetString(Convert.FromBase64String(metadata));
            var document = XDocument.Parse(text);
            XNamespace md = Metadata;
            XNamespace ds = XmlDsig;
            var descriptors = document.Descendants(md + "IDPSSODescriptor").ToList();
            if (descriptors.Count > 1) throw new MultipleIdpSsoDescriptorException("More than one IDPSSODescriptor in the metadata");
            var idp = descriptors.SingleOrDefault() ?? throw new FormatException("No IDPSSODescriptor in the metadata");

            string Location(string service, string binding) => idp.Elements(md + service)
                .FirstOrDefault(e => (string)e.Attribute("Binding") == binding)?.Attribute("Location")?.Value;

            return new EntityDescriptor
            {
                HttpRedirectLocation = Location("SingleSignOnService", RedirectBinding),
                HttpPostLocation = Location("SingleSignOnService", PostBinding),
                HttpRedirectLocationSingleLogout = slo ? Location("SingleLogoutService", RedirectBinding) : null,
                SigningCertificates = idp.Elements(md + "KeyDescriptor")
                    .Where(k => (string)k.Attribute("use") != "encryption")
                    .SelectMany(k => k.Descendants(ds + "X509Certificate"))
                    .Select(c => new X509Certificate2(Convert.FromBase64String(c.Value.Trim())))
                    .ToList()
            };
        }
    }
}

namespace Garvovex.Sense.Common.Communication.SAML
{
    using System.Text.RegularExpressions;

    public static class SamlConstants
    {
        /// <summary>An attribute name in square brackets, e.g. "[Sales]", is a constant value rather than an attribute to read.</summary>
        public static readonly Regex SAML_ATTRIBUTE_CONSTANT_VALUE_PATTERN = new Regex(@"^\[.*\]$");
    }
}
