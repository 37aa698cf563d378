using System;
using System.Linq;
using System.Web;

namespace Proxy.Util
{
    public static class UriCharacterValidator
    {
        /// <summary>
        /// Caution: If you add more validations, change the method name and update the unit tests.
        /// </summary>
        public static bool Validate(Uri uri)
        {
            var unescaped = HttpUtility.UrlDecode(HttpUtility.HtmlDecode(uri.OriginalString));
            return unescaped.All(character => !char.IsControl(character));
        }
    }
}
