// Stand-in for the maker's shared framework: a service's performance counters (System.Diagnostics counters
// of one custom category).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Garvovex.Sense.Logging;

namespace Garvovex.Sense.Common.Monitoring
{
    public interface IPerformanceCounter
    {
        string CategoryName { get; }
        string CounterName { get; }
        CounterCreationData CreationData { get; }
        void Init();
        void IncrementBy(int value);
        long GetValue();
    }

    /// <summary>A count of items (NumberOfItems64) that can go up and down.</summary>
    public class NumberOfItemsPerformanceCounter : IPerformanceCounter
    {
        private PerformanceCounter _counter;

        public NumberOfItemsPerformanceCounter(string categoryName, string counterName)
        {
            CategoryName = categoryName;
            CounterName = counterName;
        }

        public string CategoryName { get; }
        public string CounterName { get; }
        public CounterCreationData CreationData => new CounterCreationData(CounterName, CounterName, PerformanceCounterType.NumberOfItems64);

        /// <summary>Starts the count at zero.</summary>
        public void Init()
        {
            Counter.RawValue = 0;
        }

        public void IncrementBy(int value) => Counter.IncrementBy(value);

        public long GetValue() => Counter.RawValue;

        /// <summary>Bound to the counter of the category on first use.</summary>
        private PerformanceCounter Counter => _counter ?? (_counter = new PerformanceCounter(CategoryName, CounterName, false));
    }

    public abstract class AbstractPerformanceCounterPool
    {
        private readonly Func<IQSLogManager> _logManagerProvider;
        private IQSLog _log;

        protected AbstractPerformanceCounterPool(Func<IQSLogManager> logManagerProvider)
        {
            _logManagerProvider = logManagerProvider;
        }

        protected IQSLog Log => _log ?? (_log = _logManagerProvider().GetLogger(Facility.Performance, GetType()));

        /// <summary>Creates the category with the counters unless it already holds all of them.</summary>
        protected void CategoryAndCountersSetup(string categoryName, string categoryHelp, List<IPerformanceCounter> counters)
        {
            if (PerformanceCounterCategory.Exists(categoryName) &&
                counters.All(c => PerformanceCounterCategory.CounterExists(c.CounterName, categoryName)))
            {
                return;
            }
            if (PerformanceCounterCategory.Exists(categoryName)) PerformanceCounterCategory.Delete(categoryName);
            var data = new CounterCreationDataCollection(counters.Select(c => c.CreationData).ToArray());
            PerformanceCounterCategory.Create(categoryName, categoryHelp, PerformanceCounterCategoryType.SingleInstance, data);
        }

        protected void DeleteCategory(string categoryName)
        {
            if (PerformanceCounterCategory.Exists(categoryName)) PerformanceCounterCategory.Delete(categoryName);
        }
    }
}
