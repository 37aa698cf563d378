/*
 * Reads a Guid's first eight bytes as a 64-bit integer.
 */
using System;

namespace QdcCatalogService.Extensions
{
    public static class GuidExtensions
    {
        public static Int64 ToInt64(this Guid guid) => BitConverter.ToInt64(guid.ToByteArray(), 0);
    }
}
