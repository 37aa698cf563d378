/*
 * Keeps one number-of-items counter for each value of ProxyPerformanceCounter, built in the
 * constructor, and feeds them only after CreatePerformanceCounters has set up the category and
 * initialized every counter. The volatile _initialized flag ties the calls together. It is set
 * only when setup and every Init succeed, RemovePerformanceCounters clears it before deleting the
 * category, and UpdateCounterWith returns at once while it is false. An exception in any of the
 * three calls is logged rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Monitoring;
using Garvovex.Sense.Logging;

namespace Proxy.Monitoring
{
    /// <summary>
    /// One system performance counter per ProxyPerformanceCounter in the proxy's category. Where the
    /// category cannot be made or opened (no rights, no support), the counters stay unset and
    /// updates are dropped.
    /// </summary>
    [IoCSingleton]
    public class ProxyPerformanceCounterPool : AbstractPerformanceCounterPool, IProxyPerformanceCounterPool
    {
        public const string CategoryName = "Garvovex Sense Proxy";
        private readonly Dictionary<ProxyPerformanceCounter, IPerformanceCounter> _counters;
        private volatile bool _initialized;

        public ProxyPerformanceCounterPool(Func<IQSLogManager> logManagerProvider) : base(logManagerProvider)
        {
            // Every enum member gets a counter named by its ToString, so the lookup in
            // UpdateCounterWith finds any defined member; a value outside the enum throws inside
            // its try and is only logged at Debug.
            _counters = Enum.GetValues(typeof(ProxyPerformanceCounter)).Cast<ProxyPerformanceCounter>()
                .ToDictionary(c => c, c => (IPerformanceCounter)new NumberOfItemsPerformanceCounter(CategoryName, c.ToString()));
        }

        public void CreatePerformanceCounters()
        {
            try
            {
                CategoryAndCountersSetup(CategoryName, "Garvovex Sense Proxy Service", _counters.Values.ToList());
                foreach (var counter in _counters.Values) counter.Init();
                // Set last, so a failure in category setup or in any single Init leaves every
                // update switched off.
                _initialized = true;
            }
            catch (Exception ex)
            {
                Log.Warn("Performance counters are not available", ex);
            }
        }

        public void RemovePerformanceCounters()
        {
            // Cleared before the delete, so updates stop even when deleting the category fails.
            _initialized = false;
            try
            {
                DeleteCategory(CategoryName);
            }
            catch (Exception ex)
            {
                Log.Warn("Performance counters could not be removed", ex);
            }
        }

        public void UpdateCounterWith(ProxyPerformanceCounter counter, int number)
        {
            if (!_initialized) return;
            try
            {
                _counters[counter].IncrementBy(number);
            }
            catch (Exception ex)
            {
                Log.Debug("Performance counter " + counter + " not updated", ex);
            }
        }
    }
}
