/*
 * Contract for a static content reference: identity and audit fields, a data location with a blob
 * id, a size held as a long, and a file name. It also carries a content data type, logical and
 * external paths, a cache policy, and serve options held as a long.
 */
using Scheduler.Domain.Model.Interfaces.Common;
using System;

namespace Scheduler.Domain.Model
{

    public interface IStaticContentReferenceBase : IModelObject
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
