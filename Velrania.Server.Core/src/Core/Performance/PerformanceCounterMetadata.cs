/*
 * Plain description of a counter: its id, name, help text and System.Diagnostics counter type,
 * plus the name and help text of its category.
 */
namespace Velrania.Server.Core.Performance
{
    using System.Diagnostics;

    using Velrania.Server.Core.Interfaces;

    public class PerformanceCounterMetadata : IPerformanceCounterMetadata
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public PerformanceCounterType CounterType { get; set; }

        public string CategoryName { get; set; }

        public string CategoryDescription { get; set; }
    }
}
