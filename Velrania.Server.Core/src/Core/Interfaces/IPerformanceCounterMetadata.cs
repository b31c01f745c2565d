/*
 * Describes a counter and its category, giving its kind as a System.Diagnostics
 * PerformanceCounterType.
 */
using System.Diagnostics;

namespace Velrania.Server.Core.Interfaces {
	public interface IPerformanceCounterMetadata {
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string CategoryName { get; }
		string CategoryDescription { get; }
		PerformanceCounterType CounterType { get; }
	}
}
