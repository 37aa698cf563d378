namespace AppDistributionService.Controllers.TableDto
{
    /// <summary>
    /// Contains the column name and definition of a table
    /// </summary>
    public class TableColumn
    {
        /// <summary>
        /// Column name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The actual SQL used by database to create and filter on this field.
        /// </summary>
        public string Definition { get; set; }
    }
}
