/*
 * Registers column layouts for four logging facilities into the base class's Map, adding entries
 * or replacing existing ones for the same facility. Each value is a log data instance built
 * without arguments, so it carries columns but no values.
 */
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Proxy.Util
{
    public class ProxyLogDataFacilityMapping : LogDataFacilityMapping
    {
        private readonly Dictionary<Facility, ILogData> _serviceLogDataFacilityMap;

        public ProxyLogDataFacilityMapping()
        {
            _serviceLogDataFacilityMap = new Dictionary<Facility, ILogData>
            {
                {Facility.MessageOnly, new AuditLogData()},
                {Facility.PerformanceToolManager, new PerformanceLogData()},
                {Facility.ProxyHttpStackEngine, new QpsLogData()},
                {Facility.ProxyHttpStackRunner, new QpsLogData()}
            };

            _serviceLogDataFacilityMap.Keys.ToList().ForEach((key) =>
            {
                Map[key] = _serviceLogDataFacilityMap[key];
            });
        }
    }
}
