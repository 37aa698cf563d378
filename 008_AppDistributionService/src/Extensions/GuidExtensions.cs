using System;

namespace AppDistributionService.Extensions
{
    /// <summary>
    /// GUID conversion helpers.
    /// </summary>
    public static class GuidExtensions
    {
        /// <summary>
        /// Converts a GUID into a 64-bit (signed) integer.
        /// </summary>
        /// <param name="guid">The GUID to convert.</param>
        /// <returns>A 64-bit (signed) integer.</returns>
        /// <remarks>
        /// The values are aligned according to byte offset and will decode identically with
        /// <see cref="o:System.BitConverter.ToInt64" /> on the same machine.
        /// </remarks>
        public static long ToInt64(this Guid guid)
        {
            // Only the first 8 of the 16 bytes are used, so different GUIDs can produce the same
            // value.
            return BitConverter.ToInt64(guid.ToByteArray(), 0);
        }
    }
}
