using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using AppDistributionService.Model;

namespace AppDistributionService.Controllers.TableDto
{
    internal static class TableHelper
    {
        /// <summary>
        /// Immutable array of the column names supported by this endpoint.
        /// </summary>
        private static readonly ImmutableArray<string> _supportedColumns =
            ImmutableArray.Create(
                "id",
                "privileges",
                "sourceAppName",
                "sourceAppId",
                "deploymentName",
                "deploymentId",
                "distributionStatus",
                "createdDate",
                "lastSyncDate");

        /// <summary>
        /// Creates a <see cref="TableResponse"/> from the given <see cref="AppDistributionStatus"/> and <see cref="TableRequest"/>.
        /// </summary>
        /// <param name="statuses">Statuses from which columns and rows will be extracted.</param>
        /// <param name="tableRequest">The table request from which row and column data is extracted.</param>
        /// <returns>An object contains: A string collection of column names and a 2-Dimensional string collection of rows.</returns>
        public static TableResponse CreateTableResponse(IEnumerable<AppDistributionStatus> statuses, TableRequest tableRequest)
        {
            // Requested columns whose definition is not in the supported list are dropped here, so
            // unknown columns never reach the response. ToDictionary throws if two requested
            // columns share the same definition.
            var requestedColumns = tableRequest.Columns
                .Where(x => _supportedColumns.Any(y => y == x.Definition)).ToDictionary(x => x.Definition, x => x.Name);

            // Column names come from the dictionary values, that is the caller's display names,
            // not the definitions.
            var columnNames = GetColumns(requestedColumns);
            // Columns and rows must be built from the same filtered dictionary so each row lines
            // up with the column names.
            var rows = GetRows(statuses, requestedColumns);

            return new TableResponse
            {
                ColumnNames = columnNames,
                Rows = rows
            };
        }

        /// <summary>
        /// Extracts the keys of the given dictionary based on a custom ordering.
        /// </summary>
        /// <param name="columnsRequested">The dictionary from which keys will be extracted.</param>
        /// <returns>String array of column names values.</returns>
        private static string[] GetColumns(IReadOnlyDictionary<string, string> columnsRequested) =>
            _supportedColumns.Where(columnsRequested.ContainsKey)
                .Select(y => columnsRequested[y])
                .ToArray();

        /// <summary>
        /// Extracts and creates rows of <see cref="AppDistributionStatus"/> string properties.
        /// </summary>
        /// <param name="statuses">Statuses from which columns and rows will be extracted.</param>
        /// <param name="columnsRequested">The columns being requested.</param>
        /// <returns>A 2-Dimensional string array of rows.</returns>
        private static List<List<string>> GetRows(IEnumerable<AppDistributionStatus> statuses, IReadOnlyDictionary<string, string> columnsRequested)
        {

            var resultList = new List<List<string>>();
            // With no supported column requested, the result is an empty list rather than one
            // empty row per status.
            if (columnsRequested.Count == 0) return resultList;

            foreach (var status in statuses)
            {
                // The checks below must stay in the same order as the supported list, or cells
                // will sit under the wrong column names.
                var row = new List<string>(columnsRequested.Count);

                if (columnsRequested.ContainsKey("id"))
                    row.Add(status.Id.ToString());

                // Every row reports "0" for privileges, whatever the status holds.
                if (columnsRequested.ContainsKey("privileges"))
                    row.Add("0");

                if (columnsRequested.ContainsKey("sourceAppName"))
                    row.Add(status.SourceAppName);

                if (columnsRequested.ContainsKey("sourceAppId"))
                    row.Add(status.SourceAppId.ToString());

                if (columnsRequested.ContainsKey("deploymentName"))
                    row.Add(status.DeploymentName);

                if (columnsRequested.ContainsKey("deploymentId"))
                    row.Add(status.DeploymentId.ToString());


                if (columnsRequested.ContainsKey("distributionStatus"))
                    row.Add(status.DistributionStatus.AsString());

                if (columnsRequested.ContainsKey("createdDate"))
                    row.Add(status.CreatedDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));

                if (columnsRequested.ContainsKey("lastSyncDate"))
                    row.Add(status.LastSyncDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));

                resultList.Add(row);
            }

            return resultList;
        }
    }
}
