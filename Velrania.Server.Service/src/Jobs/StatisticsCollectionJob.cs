/*
 * Gathers service metrics on each trigger and writes them to named performance counters through
 * the performance counter service. Execute calls five independent update methods. Each one reads
 * one figure (user count, active user count, database size, process memory or processor time) and
 * assigns it to the counter's RawValue. Each update has its own try/catch, so one failure is
 * logged and the rest still run.
 */
using Velrania.Server.Indexes;
using NLog;
using Quartz;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace Velrania.Server.Service.Jobs
{
    /// <summary>
    /// Collects metrics for all registered PerfCounters.
    /// </summary>
    [DisallowConcurrentExecution]
    public class StatisticsCollectionJob : IJob
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly Raven.Client.IDocumentStore _store;
        private readonly Core.Interfaces.IPerformanceCounterService _perf;
        /// <summary>
        /// Built once in the constructor from the current process name, so the WMI query always
        /// targets this service's own process.
        /// </summary>
        private readonly string _procq;

        public StatisticsCollectionJob(
            Raven.Client.IDocumentStore store,
            Core.Interfaces.IPerformanceCounterService perf)
        {
            this._store = store;
            this._perf = perf;
            this._procq = "SELECT * FROM Win32_PerfFormattedData_PerfProc_Process " +
                    "WHERE Name='" + System.Diagnostics.Process.GetCurrentProcess().ProcessName + "'";
        }

        public void Execute(IJobExecutionContext context)
        {
            UpdateUserCount();
            UpdateActiveUserCount();
            UpdateRepositorySize();
            UpdateMemory();
            UpdateProcessor();
        }

        private void UpdateMemory()
        {
            try
            {
                // Private memory size is reported in bytes, with no unit conversion.
                _perf.Get("Memory").RawValue = Process.GetCurrentProcess().PrivateMemorySize64;
                _perf.Get("Memory").NextValue();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        private void UpdateProcessor()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(_procq);
                searcher.Get();
                var process = searcher
                    .Get()
                        .Cast<ManagementObject>()
                        .Select(x => new { Usage = x["PercentProcessorTime"] })
                        .SingleOrDefault();
                if (process != null)
                {
                    // The WMI value is parsed from its string form into the counter's 64-bit raw
                    // value.
                    _perf.Get("Processor").RawValue = Int64.Parse(process.Usage.ToString());
                    _perf.Get("Processor").NextValue();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }
        
        private void UpdateUserCount()
        {
            try
            {
                // use the lucene index to get a count
                using (var session = _store.OpenSession())
                {
                    var result = session
                        .Query<ItemCounts.Result, ItemCounts>()
                        .SingleOrDefault(x => x.Item == "users_in_instance");

                    // A missing index row reports zero users.
                    _perf.Get("Users").RawValue = result == null ? 0 : result.Count;
                    _perf.Get("Users").NextValue();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        private void UpdateRepositorySize()
        {
            try
            {
                // values are returned in bytes
                long size = ((Raven.Client.Embedded.EmbeddableDocumentStore)_store).DocumentDatabase.GetTotalSizeOnDisk();
                // Integer division truncates: 5,242,880 bytes gives 5, and anything under
                // 1,048,576 bytes gives 0.
                _perf.Get("RepositorySize").RawValue = (size / 1024) / 1024;  // convert to megabytes
                _perf.Get("RepositorySize").NextValue();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        private void UpdateActiveUserCount()
        {
            try
            {
                // use the lucene index to get a count
                int count = 0;
                using (var session = _store.OpenSession())
                {
                    // Counts the index rows whose Item is "active_users", not the Count field
                    // stored in them as UpdateUserCount does.
                    count = session
                        .Query<ItemCounts.Result, ItemCounts>()
                        .Where(x => x.Item == "active_users")
                        .ToArray()
                        .Count();

                    _perf.Get("ActiveUsers").RawValue = count;
                    _perf.Get("ActiveUsers").NextValue();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }
    }
}
