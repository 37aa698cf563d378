/*
 * Interface for app components: identity and change-tracking fields plus name, engine object ID,
 * owning App, content hash and size.
 */
using System;

namespace Proxy.Domain.Model
{
    public interface IAppComponent
    {
        Guid ID { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
        string Name { get; set; }
        string EngineObjectId { get; set; }
        App App { get; set; }
        string ContentHash { get; set; }
        long Size { get; set; }
    }
}
