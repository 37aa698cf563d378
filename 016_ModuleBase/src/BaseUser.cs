using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace ModuleBase
{
    [DataContract]
    public class BaseUser
    {
        public BaseUser()
        {
        }

        /// <summary>
        /// Every value goes back through the setters, so the attribute list is copied again rather
        /// than shared.
        /// </summary>
        public BaseUser(BaseUser user)
            : this(user.UserDirectory, user.UserId, user.Attributes)
        {
        }

        public BaseUser(string userDirectory, string userId, IEnumerable<SessionUserAttribute> userAttributes = null)
        {
            UserDirectory = userDirectory;
            UserId = userId;
            Attributes = userAttributes;
        }

        /// <summary>
        /// Compares only UserId and UserDirectory, which the setters have already trimmed and
        /// case-folded, so " corp"/"Alice" equals "CORP"/"alice"; attributes are ignored.
        /// </summary>
        public bool Equals(BaseUser other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(other.UserId, UserId) && Equals(other.UserDirectory, UserDirectory);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type BaseUser, so a derived instance never equals through
            // this overload, though the typed Equals above accepts one.
            if (obj.GetType() != typeof(BaseUser)) return false;
            return Equals((BaseUser)obj);
        }

        public static bool operator ==(BaseUser a, BaseUser b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null);
            }
            // Binds to Equals(BaseUser), so a derived instance on the right can still compare
            // equal here.
            return a.Equals(b);
        }

        public static bool operator !=(BaseUser a, BaseUser b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same two fields that Equals uses, so equal users hash alike;
                // unchecked lets the multiply wrap instead of throwing.
                return (UserId.GetHashCode() * 397) ^ (UserDirectory.GetHashCode());
            }
        }

        [DataMember(Order = 1, IsRequired = true)]
        public string UserDirectory
        {
            get
            {
                return _userDirectory;
            }
            set
            {
                ArgumentException e = GetArgumentExceptionForDirectory(value);
                if (e != null)
                {
                    throw e;
                }
                // Example: " corp " is stored as "CORP".
                _userDirectory = value.Trim().ToUpperInvariant();
            }
        }
        private string _userDirectory;

        [DataMember(Order = 2, IsRequired = true)]
        public string UserId
        {
            get
            {
                return _userId;
            }
            set
            {
                ArgumentException e = GetArgumentExceptionForId(value);
                if (e != null)
                {
                    throw e;
                }
                // Example: " Alice " is stored as "alice"; the id is lower-cased while the
                // directory is upper-cased.
                _userId = value.Trim().ToLowerInvariant();
            }
        }
        private string _userId;

        [DataMember(Order = 3, IsRequired = false)]
        public IEnumerable<SessionUserAttribute> Attributes
        {
            get { return _attributes; }
            set
            {
                // ToList takes a copy, so later changes to the caller's collection do not show
                // through; null becomes an empty list.
                var t = value != null ? value.ToList() : null;
                _attributes = new ReadOnlyCollection<SessionUserAttribute>(t ?? new List<SessionUserAttribute>());
            }
        }
        /// <summary>
        /// DataContractSerializer creates instances without running constructors or field
        /// initializers, so a payload that omits Attributes leaves this field null.
        /// </summary>
        private IEnumerable<SessionUserAttribute> _attributes = new List<SessionUserAttribute>();

        public virtual bool IsValid
        {
            get
            {
                // Checks the backing fields directly, so a default-constructed instance, whose
                // fields are null, reports false rather than throwing.
                return GetArgumentExceptionForDirectory(_userDirectory) == null && GetArgumentExceptionForId(_userId) == null;
            }
        }

        private static ArgumentException GetArgumentExceptionForId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new ArgumentException("UserId");
            }

            // A backslash is rejected because ToString joins directory and id with one; for
            // example, "CORP" and "alice" give "CORP\alice".
            if (value.Contains(@"\"))
            {
                return new ArgumentException(@"UserId cannot contain \");
            }

            return null;
        }

        private static ArgumentException GetArgumentExceptionForDirectory(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new ArgumentException("UserDirectory");
            }

            if (value.Contains(@"\"))
            {
                return new ArgumentException(@"UserDirectory cannot contain \");
            }

            return null;
        }

        public override string ToString()
        {
            return ToString(this);
        }

        public static string ToString(string userDirectory, string userId)
        {
            return String.Format(CultureInfo.InvariantCulture, @"{0}\{1}", userDirectory, userId);
        }

        public static string ToString(BaseUser user)
        {
            return ToString(user.UserDirectory, user.UserId);
        }
    }
}
