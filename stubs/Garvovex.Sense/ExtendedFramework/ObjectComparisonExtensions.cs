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
        /// itself does not declare (its identity and audit members); nested values of type T are the same when
        /// <paramref name="same"/> holds for them and they are equivalent themselves.
        /// </summary>
        public static bool Equivalent<T>(this T self, T other, Func<T, T, bool> same) where T : class
        {
            if (other == null || self.GetType() != other.GetType())
            {
                return false;
            }
            return ComparedProperties<T>(self)
                .All(p => SameValue(p.GetValue(self), p.GetValue(other), (x, y) => x is T tx && y is T ty ? same(tx, ty) && tx.Equivalent(ty, same) : Equals(x, y)));
        }

        /// <summary>
        /// The public properties whose values differ between the two objects, but those that <typeparamref name="T"/>
        /// itself declares; items of collections are compared by <paramref name="key"/>, in any order. A nested
        /// object of type T, and each item of type T that the other collection holds under the same key, gives its
        /// own differing properties in place of the property that holds it.
        /// </summary>
        public static IEnumerable<PropertyInfo> Difference<T>(this T self, T other, Func<object, int> key) where T : class
        {
            return ComparedProperties<T>(self).SelectMany(p => other == null ? new[] { p } :
                Differing<T>(p, p.GetValue(self), p.GetValue(other), key)).ToList();
        }

        private static IEnumerable<PropertyInfo> Differing<T>(PropertyInfo property, object a, object b, Func<object, int> key) where T : class
        {
            if (a is T ta && b is T tb && a.GetType() == b.GetType())
            {
                return ta.Difference(tb, key);
            }
            if (!SameValue(a, b, Equals, key))
            {
                return new[] { property };
            }
            if (!(a is IEnumerable items) || a is string)
            {
                return Enumerable.Empty<PropertyInfo>();
            }
            var others = ((IEnumerable)b).OfType<T>().ToList();
            return items.OfType<T>().SelectMany(x => others.Where(y => key(y) == key(x)).Take(1).SelectMany(y => Differing<T>(property, x, y, key)));
        }

        /// <summary>The readable public properties of the object, but those that <typeparamref name="T"/> itself declares.</summary>
        private static IEnumerable<PropertyInfo> ComparedProperties<T>(object o)
        {
            var identity = new HashSet<string>(typeof(T).GetProperties().Select(p => p.Name));
            return o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && !identity.Contains(p.Name));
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
