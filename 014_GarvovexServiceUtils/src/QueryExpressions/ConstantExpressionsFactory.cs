/*
 * Turns the text of a query constant into a LINQ ConstantExpression. With a known property type,
 * char, string, string[] and DateTime values must be single-quoted and have their quotes removed.
 * The value is then parsed by Enum.Parse or by a converter looked up by the type's full name in a
 * static table, and nullable targets also accept the bare word null. With no type, quoted text
 * becomes a string and unquoted text is tried against the non-textual converters until one
 * succeeds. Rejected text raises InvalidExpressionException, and a type missing from the table
 * raises a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;

namespace Garvovex.ServiceUtils.QueryExpressions
{
    internal static class ConstantExpressionsFactory
    {
        /// <summary>
        /// converts based on conversionType
        /// </summary>
        /// <param name="value">the string value to convert</param>
        /// <param name="propertyType">property type to convert to</param>
        /// <returns>expression containing value</returns>
        public static Expression CreateConstantExpression(string value, Type propertyType)
        {
            object result;

            if (propertyType != null)
            {
                // Reference types and Nullable<T> accept the bare word null, which returns the
                // shared untyped null constant; a quoted 'null' for a string property skips this
                // and becomes the text null.
                if (IsNullable(propertyType))
                {
                    if (value == "null")
                        return NullConstant;
                }
                // Unwraps Nullable, e.g. int? gives int, so both the quote rule and the final type
                // comparison see the underlying type.
                var valueType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
                // try to conver strictly
                if (valueType == typeof(char) || valueType == typeof(string) || valueType == typeof(string[]) || valueType == typeof(DateTime))
                {
                    // Textual and date types need both quote characters: 'abc' yields abc, ''
                    // yields an empty string, while abc or a lone ' throws. The value's length is
                    // read here, so it must not be null.
                    if (value.Length < 2 || value[0] != '\'' || value[value.Length - 1] != '\'')
                    {
                        throw new InvalidExpressionException($"Constant missing quote for type '{propertyType.Name}' in: {value}");
                    }
                    value = value.Substring(1, value.Length - 2);
                }
                // Nullable types resolve to a converter through their underlying type, via an enum
                // check or a full name lookup.
                if (!TryConvertValue(value, propertyType, out result))
                {
                    // Reached when the parser rejects the text, e.g. abc for an int property.
                    throw new InvalidExpressionException($"Constant type conversion failed for type '{propertyType.Name}' in : {value}");
                }
                // A Nullable property gets a constant of its own type, so both operands match.
                if (valueType != propertyType)
                {
                    // For an int? property and text 5 this yields a constant 5 typed int?, not
                    // int.
                    return Expression.Constant(result, propertyType);
                }

            }
            else
            {
                // try to convert the best we can
                // need to handle string specifically
                if (value.Length > 1 && value[0] == '\'' && value[value.Length - 1] == '\'')
                {
                    if (!TryConvertValue(value.Substring(1, value.Length - 2), typeof(string), out result))
                    {
                        throw new InvalidExpressionException($"Constant string conversion failed: {value}");
                    }
                }
                else if (!TryConvertValue(value, out result))
                {
                    throw new InvalidExpressionException($"Constant string conversion failed: {value}");
                }
            }

            // The constant's type is the runtime type of the boxed result, e.g. Int32 for a parsed
            // int, or the enum type for an enum property.
            return Expression.Constant(result);
        }

        /// <summary>
        /// simple check for nullable type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static bool IsNullable(Type type)
        {
            // True for every reference type, such as string, and for Nullable<T>; false for plain
            // value types like int or enums.
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }

        /// <summary>
        /// try convert to specified type
        /// </summary>
        /// <param name="value">string value</param>
        /// <param name="conversionType">type for conversion, must have a registered converter or be enum type</param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool TryConvertValue(string value, Type conversionType, out object result)
        {
            result = null;
            // Strips Nullable so int? and int share the System.Int32 converter and a nullable enum
            // reaches the enum branch.
            conversionType = Nullable.GetUnderlyingType(conversionType) ?? conversionType;
            if (conversionType.IsEnum)
            {
                try
                {
                    // Names match ignoring case, and Enum.Parse also accepts numeric text; any
                    // exception becomes a false result instead of propagating.
                    result = Enum.Parse(conversionType, value, true);
                    return true;
                }
                catch (Exception)
                {
                    result = null;
                    return false;
                }
            }

            // Types absent from the table, such as TimeSpan, throw here instead of returning
            // false, so the caller's InvalidExpressionException is not raised for them.
            if (!TryGetTypeConverter(conversionType, out ConvertFromString converter))
                throw new Exception("Conversion to " + conversionType.FullName + " not supported");
            return converter(value, out result);
        }

        /// <summary>
        /// Shape of every TypeConverters entry: on failure the out value is null. Integer entries
        /// use NumberStyles.Integer with the invariant culture, so a sign passes but 1.0 or 1,000
        /// do not; Single, Double and Decimal use NumberStyles.Any; DateTime adjusts to universal
        /// time; Char needs exactly one character; String and Object return the text unchanged.
        /// </summary>
        private delegate bool ConvertFromString(string value, out object result);

        /// <summary>
        /// store as module-scope static, so it's a single instance
        /// </summary>
        private static readonly IDictionary<string, ConvertFromString> TypeConverters = new Dictionary<string, ConvertFromString>
                                                       {
                                                           { "System.Int16", (string value, out object o) => { bool success = Int16.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out short result); o = success ? (object)result : null; return success; } },
                                                           { "System.Int32", (string value, out object o) => { bool success = Int32.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int result); o = success ? (object)result : null; return success; } },
                                                           { "System.Int64", (string value, out object o) => { bool success = Int64.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long result); o = success ? (object)result : null; return success; } },
                                                           { "System.UInt16", (string value, out object o) => { bool success = UInt16.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ushort result); o = success ? (object)result : null; return success; } },
                                                           { "System.UInt32", (string value, out object o) => { bool success = UInt32.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint result); o = success ? (object)result : null; return success; } },
                                                           { "System.UInt64", (string value, out object o) => { bool success = UInt64.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ulong result); o = success ? (object)result : null; return success; } },
                                                           { "System.SByte", (string value, out object o) => { bool success = SByte.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out sbyte result); o = success ? (object)result : null; return success; } },
                                                           { "System.Byte", (string value, out object o) => { bool success = Byte.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out byte result); o = success ? (object)result : null; return success; } },
                                                           { "System.Char", (string value, out object o) => { bool success = Char.TryParse(value, out char result); o = success ? (object)result : null; return success; } },
                                                           { "System.Single", (string value, out object o) => { bool success = Single.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float result); o = success ? (object)result : null; return success; } },
                                                           { "System.Double", (string value, out object o) => { bool success = Double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double result); o = success ? (object)result : null; return success; } },
                                                           { "System.Decimal", (string value, out object o) => { bool success = Decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal result); o = success ? (object)result : null; return success; } },
                                                           { "System.Boolean", (string value, out object o) => { bool success = Boolean.TryParse(value, out bool result); o = success ? (object)result : null; return success; } },
                                                           { "System.DateTime", (string value, out object o) => { bool success = DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime result); o = success ? (object)result : null; return success; } },
                                                           { "System.Guid", (string value, out object o) => { bool success = Guid.TryParse(value, out Guid result); o = success ? (object)result : null; return success; } },
                                                           { "System.String", (string value, out object o) => { o = value; return true; } },
                                                           { "System.Object", (string value, out object o) => { o = value; return true; } }
                                                       };

        /// <summary>
        /// Built once and returned for every null literal; its type is object, not the property's
        /// type.
        /// </summary>
        private static readonly ConstantExpression NullConstant = Expression.Constant(null);

        private static bool TryConvertValue(string value, out object convertedValue, bool excludeTextualTypes = true)
        { 
            convertedValue = null;
            // Table keys are resolved back to Types; object is always skipped, and char and string
            // too under the default. The first success picks the type, in the dictionary's
            // enumeration order: with the listing order, 42 becomes a short, 70000 fails Int16 and
            // becomes an int, 1.5 fails every integer and becomes a float, and true reaches
            // Boolean.
            foreach (Type key in TypeConverters.Keys.Select(Type.GetType).Where(x => x != typeof(object) && (!excludeTextualTypes || (x != typeof(char) && x != typeof(string)))))  //excludeTextualTypes excludes char and string but includes booleans
            {
                if (TryConvertValue(value, key, out  convertedValue))
                {
                    return true;
                }
            }

            // No converter accepted the text, e.g. abc; the caller turns this into
            // InvalidExpressionException.
            return false;
        }

        private static bool TryGetTypeConverter(Type type, out ConvertFromString converter)
        {
            // FullName is null for generic type parameters, which are treated as having no
            // converter.
            if (type == null || type.FullName == null)
            {
                converter = null;
                return false;
            }
            // Removes array brackets so an array type uses its element converter: System.String[]
            // maps to System.String, so a string[] property receives one string rather than an
            // array.
            var fullName = type.FullName.Replace("[]", string.Empty);
            return TypeConverters.TryGetValue(fullName, out converter);
        }

    }
}
