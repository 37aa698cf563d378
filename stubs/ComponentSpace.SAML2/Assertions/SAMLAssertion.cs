// Stand-in for the ComponentSpace SAML2 library: a <saml:Assertion> read from XML, with its subject, conditions,
// authentication and attribute statements.
namespace ComponentSpace.SAML2.Assertions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    public class SAMLAssertion
    {
        private readonly List<AttributeStatement> _attributeStatements = new List<AttributeStatement>();
        private readonly List<AuthnStatement> _authnStatements = new List<AuthnStatement>();

        public SAMLAssertion(XmlElement element)
        {
            SAMLXml.Expect(element, SAMLXml.AssertionNamespace, "Assertion");

            var subject = SAMLXml.FirstChild(element, SAMLXml.AssertionNamespace, "Subject");
            Subject = subject == null ? null : new Subject(subject);

            var conditions = SAMLXml.FirstChild(element, SAMLXml.AssertionNamespace, "Conditions");
            Conditions = conditions == null ? null : new Conditions(conditions);

            Signature = SAMLXml.FirstChild(element, SAMLXml.DsigNamespace, "Signature");

            foreach (var statement in SAMLXml.Children(element, SAMLXml.AssertionNamespace, "AuthnStatement"))
            {
                _authnStatements.Add(new AuthnStatement(statement));
            }

            foreach (var statement in SAMLXml.Children(element, SAMLXml.AssertionNamespace, "AttributeStatement"))
            {
                _attributeStatements.Add(new AttributeStatement(statement));
            }
        }

        public Subject Subject { get; }

        public Conditions Conditions { get; }

        /// <summary>The assertion's enveloped <ds:Signature>, or null when it is not signed.</summary>
        public XmlElement Signature { get; }

        public List<AttributeStatement> GetAttributeStatements()
        {
            return _attributeStatements;
        }

        public List<AuthnStatement> GetAuthenticationStatements()
        {
            return _authnStatements;
        }

        /// <summary>All attributes whose Name is the given name.</summary>
        public IList<SAMLAttribute> GetAttributes(string name)
        {
            return AllAttributes().Where(attribute => attribute.Name == name).ToList();
        }

        public IList<SAMLAttribute> GetAttributesByFriendlyName(string friendlyName)
        {
            return AllAttributes().Where(attribute => attribute.FriendlyName == friendlyName).ToList();
        }

        /// <summary>The first value of the first attribute with this Name, or null.</summary>
        public string GetAttributeValue(string name)
        {
            return FirstValue(GetAttributes(name));
        }

        public string GetAttributeValueByFriendlyName(string friendlyName)
        {
            return FirstValue(GetAttributesByFriendlyName(friendlyName));
        }

        private IEnumerable<SAMLAttribute> AllAttributes()
        {
            return _attributeStatements.SelectMany(statement => statement.Attributes);
        }

        private static string FirstValue(IEnumerable<SAMLAttribute> attributes)
        {
            return attributes.SelectMany(attribute => attribute.Values).Select(value => (string)value.Data).FirstOrDefault();
        }
    }

    /// <summary>The <saml:Subject>: its NameID, or null when the subject is named otherwise (BaseID, EncryptedID).</summary>
    public class Subject
    {
        internal Subject(XmlElement element)
        {
            var nameId = SAMLXml.FirstChild(element, SAMLXml.AssertionNamespace, "NameID");
            NameID = nameId == null ? null : new NameID(nameId);
        }

        public NameID NameID { get; }
    }

    /// <summary>An <saml:AuthnStatement>; SessionIndex is null when the identity provider sent none.</summary>
    public class AuthnStatement
    {
        internal AuthnStatement(XmlElement element)
        {
            SessionIndex = SAMLXml.GetAttribute(element, "SessionIndex");
        }

        public string SessionIndex { get; }
    }

    /// <summary>The <saml:Conditions> time bounds: NotBefore is inclusive, NotOnOrAfter exclusive (SAML core 2.5.1.2).</summary>
    public class Conditions
    {
        private readonly DateTime? _notBefore;
        private readonly DateTime? _notOnOrAfter;

        internal Conditions(XmlElement element)
        {
            _notBefore = SAMLXml.ParseInstant(element, "NotBefore");
            _notOnOrAfter = SAMLXml.ParseInstant(element, "NotOnOrAfter");
        }

        /// <summary>Whether now lies within the bounds, each widened by the clock skew; a missing bound does not limit.</summary>
        public bool IsWithinTimePeriod(TimeSpan clockSkew)
        {
            var now = DateTime.UtcNow;
            if (_notBefore.HasValue && now < _notBefore.Value - clockSkew)
            {
                return false;
            }

            if (_notOnOrAfter.HasValue && now >= _notOnOrAfter.Value + clockSkew)
            {
                return false;
            }

            return true;
        }
    }
}
