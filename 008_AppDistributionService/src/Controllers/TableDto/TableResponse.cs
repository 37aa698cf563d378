using System.Collections.Generic;

namespace AppDistributionService.Controllers.TableDto
{
    /// <summary>
    /// A class containing the response from the "AppDistributions/getTable" POST endpoint
    /// </summary>
    public class TableResponse
    {
        public string[] ColumnNames { get; set; }

        /// <summary>
        /// Each inner list holds one cell for each entry in ColumnNames, in the same order.
        /// </summary>
        public List<List<string>> Rows { get; set; }

        /// <summary>
        /// This value is always the same and is sent in every response.
        /// </summary>
        public string SchemaPath => "Table";
    }
}
