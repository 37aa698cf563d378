/*
 * Captures the paging, filter, sort and body parameters for a status table query, replacing
 * missing or out-of-range paging values with defaults.
 */
using System.Collections.Generic;
using AppDistributionService.Controllers.TableDto;

namespace AppDistributionService.Workflow
{
    public class StatusRequest
    {
        public StatusRequest(
            int? take,
            int? skip,
            string filter,
            bool? orderAscending,
            string orderColumn,
            TableRequest body)
        {
            // A non-positive take and a negative skip count as absent. For example, take 0 and
            // skip -5 give Take 25 and Skip 0, while take 10 and skip 3 are kept. Sorting defaults
            // to ascending.
            if (take.HasValue && take.Value <= 0) { take = null; }
            if (skip.HasValue && skip.Value < 0) { skip = null; }
            Take = take ?? 25;
            Skip = skip ?? 0;
            Filter = filter;
            OrderAscending = orderAscending ?? true;
            OrderColumn = orderColumn;
            Body = body;
        }

        public int Take { get; }
        public int Skip { get; }
        public string Filter { get; }
        public bool OrderAscending { get; }
        public string OrderColumn { get; }
        public TableRequest Body { get; }

        /// <summary>
        /// Joins six "Name : value" pairs with ", " for logging.
        /// </summary>
        public override string ToString()
        {
            var list = new List<string>(6){
                "Filter : " + Filter,
                "OrderColumn : " + OrderColumn,
                $"{nameof(OrderAscending)} : {OrderAscending}",
                $"{nameof(Take)} : {Take}",
                $"{nameof(Skip)} : {Skip}",
                $"{nameof(Body)} : {Body}"
            };

            return string.Join(", ", list);
        }
    }
}
