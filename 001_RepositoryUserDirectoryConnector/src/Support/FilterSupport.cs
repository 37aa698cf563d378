using System.Text;

namespace Repository.UserDirectoryConnectors.LDAP.Support
{
    public static class FilterSupport
    {
        /// <summary>
        /// Escapes a value for an LDAP search filter (RFC 4515): '*', '(', ')', '\' and NUL become
        /// \2a, \28, \29, \5c and \00, so the value can only match itself.
        /// </summary>
        public static string EscapeFilter(string value)
        {
            var escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\\': escaped.Append(@"\5c"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
