/*
 * Byte-array helpers for splitting off a fixed-length part, joining two arrays and comparing
 * contents.
 */
using System;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    internal static class ByteArrayExtensions
    {
        /// <summary>
        /// Splits into the <paramref name="length"/> bytes starting at <paramref name="offset"/>
        /// and the bytes after them; bytes before the offset are dropped.
        /// </summary>
        public static byte[][] Split(this byte[] bytes, int length, int offset = 0)
        {
            // For example, 10 bytes with length 4 and offset 2 give a first part of bytes 2 to 5
            // and a rest of bytes 6 to 9.
            if (offset + length > bytes.Length)
            {
                throw new ArgumentException("Data is shorter than its header says", nameof(bytes));
            }

            var first = new byte[length];
            var rest = new byte[bytes.Length - offset - length];
            Buffer.BlockCopy(bytes, offset, first, 0, length);
            Buffer.BlockCopy(bytes, offset + length, rest, 0, rest.Length);
            return new[] { first, rest };
        }

        public static byte[] Concatenate(this byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }

        public static bool Matches(this byte[] first, byte[] second)
        {
            // Arrays of unequal length return false before SequenceEqual runs; otherwise the
            // comparison stops at the first differing byte.
            return first.Length == second.Length && first.SequenceEqual(second);
        }
    }
}
