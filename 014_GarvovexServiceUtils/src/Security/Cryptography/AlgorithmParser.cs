/*
 * Parses an algorithm description into a CipherAlgorithmInfo. The text is split into up to five
 * parts (name, key size, mode, padding, digest), and each name part is matched case-insensitively
 * against its enum.
 */
using System;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Reads an algorithm description such as "AES/256/SIC/None/None" (also with '-' or ','
    /// between the parts); parts left out are None, a missing size is 0.
    /// </summary>
    public static class AlgorithmParser
    {
        public static ICipherAlgorithmInfo Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Algorithm description is empty", nameof(text));
            }

            // Empty entries are removed, so "AES//CBC" yields AES and CBC as parts 0 and 1, and
            // CBC then fails as the key size. Parts after the fifth are ignored.
            var parts = text.Trim().Split(new[] { '/', '-', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var name = ParseEnum<CipherName>(parts.ElementAtOrDefault(0), text);
            var bits = 0;
            if (parts.Length > 1 && !int.TryParse(parts[1], out bits))
            {
                throw new FormatException($"Invalid key size in algorithm '{text}'");
            }

            return new CipherAlgorithmInfo(name, bits,
                ParseEnum<CipherMode>(parts.ElementAtOrDefault(2), text),
                ParseEnum<CipherPadding>(parts.ElementAtOrDefault(3), text),
                ParseEnum<CipherDigest>(parts.ElementAtOrDefault(4), text));
        }

        private static T ParseEnum<T>(string part, string text) where T : struct
        {
            if (part == null)
            {
                // A missing part gives the enum's zero value, which is None in each of these
                // enums.
                return default;
            }

            // Enum.TryParse also accepts numeric text, so "2" parses as the member with value 2.
            if (!Enum.TryParse(part, true, out T value))
            {
                throw new FormatException($"Unknown {typeof(T).Name} '{part}' in algorithm '{text}'");
            }

            return value;
        }
    }
}
