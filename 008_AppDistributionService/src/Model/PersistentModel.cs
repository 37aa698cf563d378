using System;

namespace AppDistributionService.Model
{
    /// <summary>
    /// Base for stored documents, carrying identity and audit fields.
    /// </summary>
    public class PersistentModel : IPersistentModel
    {
        /// <summary>
        /// Identifier of the resource.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The date the resource was created.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// The date the resource was modified.
        /// </summary>
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// Username of the user who last modified the resource.
        /// </summary>
        public string ModifiedByUserName { get; set; }
    }
}
