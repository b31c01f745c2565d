/*
 * Declares four empty marker classes whose PerformanceCounter attributes define the manifest
 * counters in the Strings.PERF_COUNTER_GROUP category: a request count, a per-second rate, and an
 * average generation time paired with its base counter.
 */
using System.Diagnostics;

using Velrania.Server.Core.Attributes;

namespace Velrania.Server.WebApi.v3.Services
{
    [PerformanceCounter("ManifestRequests",
        "Manifest requests",
        "The number of manifests requested.",
        Strings.PERF_COUNTER_GROUP,
        null,
        PerformanceCounterType.NumberOfItems32)]
    public class ManifestRequestsPerformanceCounter
    {

    }

    [PerformanceCounter("ManifestRequestsPerSecond",
        "Manifest requests/sec",
        "The number of manifests requested/second.",
        Strings.PERF_COUNTER_GROUP,
        null,
        PerformanceCounterType.RateOfCountsPerSecond32)]
    public class ManifestRequestsPerSecondPerformanceCounter
    {

    }

    /// <summary>
    /// AverageTimer32 shows the change in elapsed time divided by the change in the AverageBase
    /// counter below, so three requests taking 1.5 s in total read as 0.5 s.
    /// </summary>
    [PerformanceCounter("ManifestAvgGenTime",
        "Manifest average generation time",
        "Manifest average generation time in seconds.",
        Strings.PERF_COUNTER_GROUP,
        null,
        PerformanceCounterType.AverageTimer32)]
    public class ManifestRequestsAvgGenerationTimePerformanceCounter
    {
    }

    [PerformanceCounter("ManifestAvgGenTimeBase",
        "Manifest average generation time (base)",
        "Manifest average generation time (base).",
        Strings.PERF_COUNTER_GROUP,
        null,
        PerformanceCounterType.AverageBase)]
    public class ManifestRequestsAvgGenerationTimeBasePerformanceCounter
    {

    }
}
