/*
 * A named string attribute of a session user. The name is trimmed and must not be blank; the value
 * is trimmed and must not be null. Custom serialization stores the pair as one entry, with the
 * attribute as its name and the value as its value, and the deserializing constructor reads it
 * back from the first entry. Equality and hashing use both fields.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace ModuleBase
{
    [Serializable]
    public class SessionUserAttribute : ISerializable
    {
        private string _attribute;

        public string Attribute
        {
            get { return _attribute; }
            private set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("'Attribute' may not be null, empty or whitespace");
                }

                // Example: " role " is stored as "role".
                _attribute = value.Trim();
            }
        }

        private string _value;
        public string Value
        {
            get { return _value; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentException("'Value' may not be null");
                }

                // An empty string is accepted; " admin " becomes "admin".
                _value = value.Trim();
            }
        }

        /// <summary>
        /// Leaves both fields null, which hashing and equality tolerate.
        /// </summary>
        public SessionUserAttribute()
        {
        }

        public SessionUserAttribute(string attribute, string value)
        {
            Attribute = attribute;
            Value = value;
        }

        protected SessionUserAttribute(SerializationInfo info, StreamingContext context)
        {
            SerializationInfoEnumerator enu = info.GetEnumerator();
            // Relies on the single entry written by GetObjectData, then fetches the value by the
            // attribute name just read.
            enu.MoveNext();
            Attribute = enu.Current.Name;
            Value = info.GetString(Attribute);
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(Attribute, Value);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Attribute, Value);
        }

        protected bool Equals(SessionUserAttribute other)
        {
            return string.Equals(Value, other.Value) && string.Equals(Attribute, other.Attribute);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires identical runtime types, so a derived attribute never equals a base one
            // with the same fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((SessionUserAttribute)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Value != null ? Value.GetHashCode() : 0) * 397) ^ (Attribute != null ? Attribute.GetHashCode() : 0);
            }
        }

        public static bool operator ==(SessionUserAttribute left, SessionUserAttribute right)
        {
            // The static object.Equals handles nulls, so two null operands compare equal, and
            // otherwise it defers to the override.
            return Equals(left, right);
        }

        public static bool operator !=(SessionUserAttribute left, SessionUserAttribute right)
        {
            return !Equals(left, right);
        }
    }
}
