/*
 * Interface shared by static content references: identity and change-tracking fields, data
 * location and blob ID, size, file name and paths, data type, cache policy, and serve options
 * stored as a long.
 */
using System;

namespace Proxy.Domain.Model
{
    public interface IStaticContentReferenceBase
    {
        Guid ID { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
        string DataLocation { get; set; }
        Guid BlobId { get; set; }
        long Size { get; set; }
        string FileName { get; set; }
        StaticContentDataTypeEnum StaticContentDataType { get; set; }
        string LogicalPath { get; set; }
        string ExternalPath { get; set; }
        CachePolicyEnum CachePolicy { get; set; }
        long ServeOptions { get; set; }
}
}
