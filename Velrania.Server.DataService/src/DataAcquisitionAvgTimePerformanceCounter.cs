/*
 * An empty class whose attribute declares the average acquisition time counter, reported in
 * seconds.
 */
using Velrania.Server.Core.Attributes;
using System.Diagnostics;

namespace Velrania.Server.DataService
{
    /// <summary>
    /// AverageTimer32 divides elapsed ticks by the growth of DataAcquisitionAvgTimeBase between
    /// samples.
    /// </summary>
    [PerformanceCounter("DataAcquisitionAvgTime", "Acquisition average time", "The average time (seconds) of acquisitions.", Strings.PERF_COUNTER_GROUP, null, PerformanceCounterType.AverageTimer32)]
    public class DataAcquisitionAvgTimePerformanceCounter
    {
        public DataAcquisitionAvgTimePerformanceCounter()
        {
        }
    }
}
