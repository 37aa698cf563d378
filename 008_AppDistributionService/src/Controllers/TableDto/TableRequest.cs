namespace AppDistributionService.Controllers.TableDto
{
    /// <summary>
    /// A class which contains the columns being posted to the "AppDistributions/getTable" POST endpoint.
    /// </summary>
    public class TableRequest
    {
        /// <summary>
        /// Each column carries a Definition, which is matched against the supported names, and a
        /// Name, which is echoed back as the header.
        /// </summary>
        public TableColumn[] Columns { get; set; }
    }
}
