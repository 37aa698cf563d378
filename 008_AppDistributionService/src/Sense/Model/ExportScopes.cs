/*
 * Holds the known export scope values and a check that normalizes input to one of them.
 */
using System;
using System.Globalization;

namespace AppDistributionService.Sense.Model
{
    public static class ExportScopes
    {
        public const string APPROVED = "approved";
        public const string PUBLISHED = "published";
        public const string ALL = "all";

        /// <summary>
        /// Lower-cases with the invariant culture before comparing, so "Published" gives true with
        /// validScope "published"; null, blank or unknown input such as "none" gives false with
        /// validScope null.
        /// </summary>
        public static bool TryValidate(string scope, out string validScope)
        {
            validScope = null;

            if (string.IsNullOrWhiteSpace(scope))
            {
                return false;
            }

            scope = scope.ToLower(CultureInfo.InvariantCulture);

            if (scope != ALL && scope != PUBLISHED && scope != APPROVED)
            {
                return false;
            }

            validScope = scope;
            return true;
        }
    }
}
