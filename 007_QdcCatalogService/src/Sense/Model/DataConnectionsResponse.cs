/*
 * A JSON array of data connections deserializes directly into this list type.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;

    public class DataConnectionsResponse : List<DataConnectionResponseItem>
    {
    }
}
