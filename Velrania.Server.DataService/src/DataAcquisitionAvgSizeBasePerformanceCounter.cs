/*
 * An empty class whose attribute alone declares the base counter for average acquisition size.
 */
using Velrania.Server.Core.Attributes;
using System.Diagnostics;

namespace Velrania.Server.DataService
{
    /// <summary>
    /// AverageBase holds the operation count that the matching average counter divides by.
    /// </summary>
    [PerformanceCounter("DataAcquisitionAvgSizeBase", "Acquisition average size (base)", "The average size of data acquired (base).", Strings.PERF_COUNTER_GROUP, null, PerformanceCounterType.AverageBase)]
    public class DataAcquisitionAvgSizeBasePerformanceCounter
    {
        public DataAcquisitionAvgSizeBasePerformanceCounter()
        {
        }
    }
}
