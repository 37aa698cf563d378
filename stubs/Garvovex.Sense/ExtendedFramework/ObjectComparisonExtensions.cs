// Stand-in for the maker's shared framework: property-wise comparison of repository objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvovex.Sense.ExtendedFramework.Extensions
{
    public static class ObjectComparisonExtensions
    {
        /// <summary>
        /// True when the two objects hold the same values in every public property that <typeparamref name="T"/>
        /// itself does not declare (its identity and audit members); values of type T are compared with
        /// <paramref name="same"/>.
        /// </summary>
        public static bool Equivalent<T>(this T self, T other, Func<T, T, bool> same) where T : class
        {
            if (other == null || self.GetType() != other.GetType())
            {
                return false;
            }
            var identity = new HashSet<string>(typeof(T).GetProperties().Select(p => p.Name));
            return ReadableProperties(self).Where(p => !identity.Contains(p.Name))
                .All(p => SameValue(p.GetValue(self), p.GetValue(other), (x, y) => x is T tx && y is T ty ? same(tx, ty) : Equals(x, y)));
        }

        /// <summary>
        /// The public properties whose values differ between the two objects; items of collections are
        /// compared by <paramref name="key"/>, in any order.
        /// </summary>
        public static IEnumerable<PropertyInfo> Difference<T>(this T self, T other, Func<object, int> key) where T : class
        {
            return ReadableProperties(self).Where(p => other == null ||
                !SameValue(p.GetValue(self), p.GetValue(other), Equals, key)).ToList();
        }

        private static IEnumerable<PropertyInfo> ReadableProperties(object o)
        {
            return o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
        }

        private static bool SameValue(object a, object b, Func<object, object, bool> same, Func<object, int> key = null)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a is IEnumerable ea && b is IEnumerable eb && !(a is string))
            {
                var la = ea.Cast<object>().ToList();
                var lb = eb.Cast<object>().ToList();
                if (key != null)
                {
                    return la.Select(x => x == null ? 0 : key(x)).OrderBy(k => k)
                        .SequenceEqual(lb.Select(x => x == null ? 0 : key(x)).OrderBy(k => k));
                }
                return la.Count == lb.Count && la.Zip(lb, (x, y) => SameValue(x, y, same)).All(r => r);
            }
            return same(a, b);
        }
    }
}
