/*
 * Stored record for the one server connection: address, user, encrypted password and certificate
 * path, all marked required, plus a Marten mapping hook that adds a GIN index on the document
 * data.
 */
using Marten.Schema;
using System.ComponentModel.DataAnnotations;

namespace QdcCatalogService.Model
{
    public class QdcServer : PersistentModel
    {
        [Required]
        public string Url { get; set; }

        [Required]
        public string User { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string CertPath { get; set; }

        public static void ConfigureMarten(DocumentMapping<QdcServer> mapping)
        {
            mapping.AddGinIndexToData();
        }
    }
}
