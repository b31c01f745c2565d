/*
 * Declares performance counters through attributes on empty marker classes, all in the "Velrania
 * Data Acquisition Service" category. UpdateScheduler looks them up by the first attribute
 * argument, such as "DataAcquisitionAttempts".
 */
using Velrania.Server.Core.Attributes;

namespace Velrania.Server.DataService
{
    #region Counters

    /// <summary>
    /// A plain count, incremented once per update attempt.
    /// </summary>
    [PerformanceCounter("DataAcquisitionAttempts",
                        "Acquisition attempts",
                        "The number of acquisitions attempted.",
                        "Velrania Data Acquisition Service",
                        null,
                        System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
    public class DataAcquisitionAttemptsCounter
    {
        // empty
    }

    /// <summary>
    /// A 64-bit count, because summed data sizes can pass the 32-bit range used by the attempts
    /// counter.
    /// </summary>
    [PerformanceCounter("DataAcquisitionTotalSize",
                        "Acquisition total size",
                        "The total size of data acquired.",
                        "Velrania Data Acquisition Service",
                        null,
                        System.Diagnostics.PerformanceCounterType.NumberOfItems64)]
    public class DataAcquisitionTotalSizePerformanceCounter
    {
        // empty
    }

    /// <summary>
    /// AverageCount64 shows the change in this value divided by the change in its base counter,
    /// which UpdateScheduler increments once per update.
    /// </summary>
    [PerformanceCounter("DataAcquisitionAvgSize",
                        "Acquisition average size",
                        "The average size of data acquired.",
                        "Velrania Data Acquisition Service",
                        null,
                        System.Diagnostics.PerformanceCounterType.AverageCount64)]
    public class DataAcquisitionAvgSizePerformanceCounter
    {
        // empty
    }

    #endregion
}
