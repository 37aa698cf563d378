/*
 * Holds a thumbnail's raw bytes and the media type from the response's Content-Type header.
 */
using System.Net.Http.Headers;

namespace AppDistributionService.Sense
{
    public class ThumbnailEntity
    {
        public byte[] Image { get; set; }
        public MediaTypeHeaderValue ContentType { get; set; }
    }
}
