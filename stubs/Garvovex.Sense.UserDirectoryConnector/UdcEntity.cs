// Stand-in for the repository service's connector SDK: a synced user or group and its attributes.
using System;
using System.Collections.Generic;

namespace Garvovex.Sense.UserDirectoryConnector
{
    public class UdcEntity
    {
        /// <summary>The entity's id in the directory (its distinguished name for the LDAP connectors).</summary>
        public string ExternalId { get; set; }
        public string Account { get; set; }
        public string FullName { get; set; }
        public bool IsUser { get; set; }
        public ISet<UdcAttribute> Attributes { get; set; } = new HashSet<UdcAttribute>();
    }

    /// <summary>An attribute value of an entity; two attributes with the same type and value are equal.</summary>
    public class UdcAttribute : IEquatable<UdcAttribute>
    {
        public UdcAttribute(AttributeType type, string value) : this(type.ToString(), value)
        {
        }

        public UdcAttribute(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; }
        public string Value { get; }

        public bool Equals(UdcAttribute other) =>
            other != null && string.Equals(Type, other.Type, StringComparison.Ordinal) && string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as UdcAttribute);

        public override int GetHashCode() => ((Type ?? "").GetHashCode() * 397) ^ (Value ?? "").GetHashCode();

        public override string ToString() => Type + "=" + Value;
    }
}
