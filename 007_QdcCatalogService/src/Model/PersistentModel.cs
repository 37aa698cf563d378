/*
 * Base record for stored entities: a Guid key, optional creation and modification times and the
 * name of the last modifier.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace QdcCatalogService.Model
{
    public class PersistentModel : IPersistentModel
    {
        public Guid Id { get; set; }
        public DateTime? CreatedDate { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string ModifiedByUserName { get; set; }
    }
}
