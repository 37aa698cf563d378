/*
 * Defines the scheduler's fixed set of fifteen item-count performance counters under one category
 * and guards every use of them. The constructor builds the name-to-counter map, and
 * CategoryAndCountersSetup registers the category with the base pool and initialises each counter.
 * IncrementCounter and GetCounterValues then write and read the counters by name. Any failure in
 * setup or in an update sets a one-way flag: further updates become no-ops and every reported
 * value is 0, so the update path warns once and then stays silent. RemovePerformanceCounters
 * deletes the category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Common.Monitoring;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring.Metrics
{
    public class PerformanceCounterPool : AbstractPerformanceCounterPool
    {
        public const string CATEGORY_NAME = "Garvovex Sense Scheduler Service";
        public const string CATEGORY_HELP = "Performance Counters for monitoring tasks, load, slaves and runtime statistics.";

        /// <summary>
        /// Each counter name is both the dictionary key and the counter's name inside this
        /// category. Metrics passes the same text as literals, so changing one string means
        /// changing it in both places. A duplicate name would make the dictionary initializer in
        /// the constructor throw.
        /// </summary>
        public const string COUNTER_NAME_NUMBER_OF_CONNECTED_SLAVES = "# of connected slaves";
        public const string COUNTER_NAME_NUMBER_OF_TASK_ATTEMPTED_STARTS = "# tasks we've attempted to start";
        public const string COUNTER_NAME_NUMBER_OF_TASK_ATTEMPTED_STOPS = "# tasks we've attempted to stop";
        public const string COUNTER_NAME_NUMBER_OF_TASKS_COMPLETED_MASTER = "# of tasks the master has acknowledged as completed";
        public const string COUNTER_NAME_NUMBER_OF_TASKS_COMPLETED_SLAVE = "# of tasks that has completed successfully when executed by the slave";
        public const string COUNTER_NAME_NUMBER_OF_TASKS_FAILED_MASTER = "# of tasks the master has acknowledged as failed";
        public const string COUNTER_NAME_NUMBER_OF_TASKS_FAILED_SLAVE = "# of tasks that has failed when executed by the slave";
        public const string COUNTER_NAME_NUMBER_OF_TASK_MESSAGES_MASTER = "# of task messages received by the master";
        public const string COUNTER_NAME_NUMBER_OF_TASK_MESSAGES_SLAVE = "# of task messages dispatched by the slave";
        public const string COUNTER_NAME_NUMBER_OF_TASKS_RUNNING_MASTER = "# of running tasks as understood by the master";
        public const string COUNTER_NAME_NUMBER_OF_TASKS_RUNNING_SLAVE = "# of running tasks on the slave";
        public const string COUNTER_NAME_NUMBER_OF_TASK_RETRIES = "# of task retries";
        public const string COUNTER_NAME_NUMBER_OF_SETTINGUPDATES = "# of times the settings has been updated";
        public const string COUNTER_NAME_NUMBER_OF_RUNNING_ENGINES = "# of running engines";
        public const string COUNTER_NAME_NUMBER_OF_RUNNING_PROCESSES = "# of running processes";

        private readonly Dictionary<string, IPerformanceCounter> _counters;
        /// <summary>
        /// One-way switch, set on the first failed update or failed setup and never cleared.
        /// Counters stay off until a new pool is built.
        /// </summary>
        private bool _disableCounters;

        public void IncrementCounter(string counterName, int value)
        {
            if(!_disableCounters)
            {
                try
                {
                    // A name missing from the dictionary throws KeyNotFoundException here and
                    // lands in the same catch. That disables all counters, not just the one named.
                    _counters[counterName].IncrementBy(value);
                }
                catch(Exception e)
                {
                    _disableCounters = true;
                    Log.Warn($"Could not update performance counter {counterName}. Suppressing additional messages", e);
                }
            }
        }

        public IDictionary<string, long> GetCounterValues()
        {
            // Builds a new dictionary on each call with one entry per counter. Once counters are
            // disabled, every value is 0 and the counter objects are not read.
            return _counters.ToDictionary(counter => counter.Key, counter => _disableCounters ? 0 : counter.Value.GetValue());
        }

        public PerformanceCounterPool(Func<IQSLogManager> logManagerProvider) : base(logManagerProvider)
        {
            // Counters are only constructed here. Their Init calls happen in
            // CategoryAndCountersSetup, after the category has been registered.
            _counters = new Dictionary<string, IPerformanceCounter>
            {
                {COUNTER_NAME_NUMBER_OF_CONNECTED_SLAVES, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_CONNECTED_SLAVES)},
                {COUNTER_NAME_NUMBER_OF_TASK_ATTEMPTED_STARTS, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASK_ATTEMPTED_STARTS)},
                {COUNTER_NAME_NUMBER_OF_TASK_ATTEMPTED_STOPS, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASK_ATTEMPTED_STOPS)},
                {COUNTER_NAME_NUMBER_OF_TASKS_COMPLETED_MASTER, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASKS_COMPLETED_MASTER)},
                {COUNTER_NAME_NUMBER_OF_TASKS_COMPLETED_SLAVE, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASKS_COMPLETED_SLAVE)},
                {COUNTER_NAME_NUMBER_OF_TASKS_FAILED_MASTER, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASKS_FAILED_MASTER)},
                {COUNTER_NAME_NUMBER_OF_TASKS_FAILED_SLAVE, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASKS_FAILED_SLAVE)},
                {COUNTER_NAME_NUMBER_OF_TASK_MESSAGES_MASTER, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASK_MESSAGES_MASTER)},
                {COUNTER_NAME_NUMBER_OF_TASK_MESSAGES_SLAVE, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASK_MESSAGES_SLAVE)},
                {COUNTER_NAME_NUMBER_OF_TASKS_RUNNING_MASTER, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASKS_RUNNING_MASTER)},
                {COUNTER_NAME_NUMBER_OF_TASKS_RUNNING_SLAVE, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASKS_RUNNING_SLAVE)},
                {COUNTER_NAME_NUMBER_OF_TASK_RETRIES, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_TASK_RETRIES)},
                {COUNTER_NAME_NUMBER_OF_SETTINGUPDATES, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_SETTINGUPDATES)},
                {COUNTER_NAME_NUMBER_OF_RUNNING_ENGINES, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_RUNNING_ENGINES)},
                {COUNTER_NAME_NUMBER_OF_RUNNING_PROCESSES, new NumberOfItemsPerformanceCounter(CATEGORY_NAME, COUNTER_NAME_NUMBER_OF_RUNNING_PROCESSES)}
            };
        }

        public void CategoryAndCountersSetup()
        {
            try
            {
                // The category is registered with every counter's definition before any counter is
                // initialised. An exception at either step disables the whole pool.
                base.CategoryAndCountersSetup(CATEGORY_NAME, CATEGORY_HELP, _counters.Values.ToList());
                foreach(var counter in _counters.Values)
                {
                    counter.Init();
                }
            }
            catch(Exception e)
            {
                _disableCounters = true;
                Log.Warn("Could not setup performance counters", e);
            }
        }

        public void RemovePerformanceCounters()
        {
            try
            {
                // A failed delete is only logged. Unlike a failed setup or update, it leaves the
                // disable flag unchanged.
                base.DeleteCategory(CATEGORY_NAME);
            }
            catch(Exception e)
            {
                Log.Warn("Could not delete performance counters", e);
            }
        }
    }
}
