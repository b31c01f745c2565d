/*
 * Declares the five performance counters used by the statistics job. Each empty class only carries
 * an attribute describing one counter: its name, display text, help text, category and counter
 * type.
 */
using System.Diagnostics;

namespace Velrania.Server.Service.Jobs
{
    /// <summary>
    /// The first argument is the same string StatisticsCollectionJob passes to _perf.Get, so the
    /// two must change together.
    /// </summary>
    [Core.Attributes.PerformanceCounter(
        "Users",
        "Users",
        "Total number of users.",
        "Velrania Core Service",
        null, PerformanceCounterType.NumberOfItems32)]
    public class UsersPerformanceCounter
    { }

    [Core.Attributes.PerformanceCounter(
        "ActiveUsers",
        "Active users",
        "The number of active users.",
        "Velrania Core Service",
        null, PerformanceCounterType.NumberOfItems32)]
    public class ActiveUsersPerformanceCounter
    { }

    [Core.Attributes.PerformanceCounter(
        "RepositorySize",
        "Repository size",
        "The size of the repository (MB).",
        "Velrania Core Service",
        null, PerformanceCounterType.NumberOfItems32)]
    public class RepositorySizePerformanceCounter
    { }

    /// <summary>
    /// The value written here is raw private bytes, although the counter type is a 32-bit item
    /// count.
    /// </summary>
    [Core.Attributes.PerformanceCounter(
        "Memory",
        "Memory",
        "Memory in use.",
        "Velrania Core Service",
        null, PerformanceCounterType.NumberOfItems32)]
    public class MemoryPerformanceCounter
    { }

    [Core.Attributes.PerformanceCounter(
        "Processor",
        "Processor",
        "Processor percentage in use.",
        "Velrania Core Service",
        null, PerformanceCounterType.NumberOfItems32)]
    public class ProcessorPerformanceCounter
    { }
}
