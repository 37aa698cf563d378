using System;

namespace QdcCatalogService.Model
{
    /// <summary>
    /// A document stored by Marten, found by its Id.
    /// </summary>
    public interface IPersistentModel
    {
        Guid Id { get; set; }
        DateTime? CreatedDate { get; set; }
        DateTime? ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
    }
}
