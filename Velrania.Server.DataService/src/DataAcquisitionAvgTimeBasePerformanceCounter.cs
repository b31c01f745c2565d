/*
 * An empty class whose attribute declares the base counter paired with the average acquisition
 * time counter.
 */
using Velrania.Server.Core.Attributes;
using System.Diagnostics;

namespace Velrania.Server.DataService
{
    /// <summary>
    /// The time average is elapsed time divided by how much this base grew between samples.
    /// </summary>
    [PerformanceCounter("DataAcquisitionAvgTimeBase", "Acquisition average time (base)", "The average time (seconds) of acquisitions (base).", Strings.PERF_COUNTER_GROUP, null, PerformanceCounterType.AverageBase)]
    public class DataAcquisitionAvgTimeBasePerformanceCounter
    {
        public DataAcquisitionAvgTimeBasePerformanceCounter()
        {
        }
    }
}
