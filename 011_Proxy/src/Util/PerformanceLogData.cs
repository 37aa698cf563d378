/*
 * Builds one log column for every ProxyPerformanceCounter value, named by the enum name. When
 * performance info is given, each column is filled with the counter's current value, formatted
 * with the invariant culture. Without info only the column layout is created.
 */
using System;
using System.Globalization;
using System.Linq;
using Proxy.Monitoring;
using Garvovex.Sense.Common.Logging;

namespace Proxy.Util
{
	public class PerformanceLogData : LogData
	{
		public PerformanceLogData(IPerformanceInfo performanceInfo = null)
			: base(null, _proxyPerformanceCounters.OfType<ProxyPerformanceCounter>().Select(c => c.ToString()).ToArray())
		{
			if (performanceInfo == null)
			{
				return;
			}

			foreach (ProxyPerformanceCounter counter in _proxyPerformanceCounters)
			{
				this[counter.ToString()] = performanceInfo.GetValue(counter).ToString(CultureInfo.InvariantCulture);
			}
		}

		private static readonly Array _proxyPerformanceCounters = Enum.GetValues(typeof(ProxyPerformanceCounter));
	}
}
